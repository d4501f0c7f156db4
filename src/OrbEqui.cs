/*
 * Builds an equirectangular panorama, W wide and W/2 high, from six square cube-face images. The
 * first line of the list gives vectors F and R, the directions for longitude 0 and 90°; each later
 * line pairs a face image with its forward and up vectors, and right is taken as forward × up. For
 * each output pixel, the direction chooses a face, is projected onto it and is sampled bilinearly,
 * and the result is always saved as JPEG.
 */
using System; using System.IO; using System.Drawing; using System.Drawing.Imaging; using System.Runtime.InteropServices;
using System.Threading.Tasks; using System.Globalization;

public static class OrbEqui {
  /// <summary>
  /// Parses three tokens with the invariant culture, so decimals need a dot.
  /// </summary>
  private static double[] V(string[] s, int i) { var c = CultureInfo.InvariantCulture;
    return new double[] { double.Parse(s[i], c), double.Parse(s[i+1], c), double.Parse(s[i+2], c) }; }
  private static double Dot(double[] a, double[] b) { return a[0]*b[0]+a[1]*b[1]+a[2]*b[2]; }
  private static double[] Cross(double[] a, double[] b) { return new double[] { a[1]*b[2]-a[2]*b[1], a[2]*b[0]-a[0]*b[2], a[0]*b[1]-a[1]*b[0] }; }

  public static string Fazer(string lista, string saida, int W) {
    string[] L = File.ReadAllLines(lista);
    string[] h0 = L[0].Split(' ');
    double[] F = V(h0, 0), R = V(h0, 3);
    const int NF = 6;
    int[][] px = new int[NF][];
    double[][] fc = new double[NF][]; double[][] up = new double[NF][]; double[][] rt = new double[NF][];
    int N = 0;
    for (int c = 0; c < NF; c++) {
      // Each line reads path|fx fy fz ux uy uz. N is set to the width of the last face read and is
      // used as N×N for every face.
      string[] p = L[1 + c].Split('|');
      string[] v = p[1].Trim().Split(' ');
      fc[c] = V(v, 0); up[c] = V(v, 3); rt[c] = Cross(fc[c], up[c]);
      using (Bitmap b = new Bitmap(p[0])) {
        N = b.Width;
        Rectangle full = new Rectangle(0, 0, N, N);
        using (Bitmap t = b.Clone(full, PixelFormat.Format32bppArgb)) {
          BitmapData bd = t.LockBits(full, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
          px[c] = new int[N * N];
          Marshal.Copy(bd.Scan0, px[c], 0, N * N);
          t.UnlockBits(bd);
        }
      }
    }
    int H = W / 2;
    int[] outp = new int[W * H];

    // direção por pixel de saída (uma vez só)
    double[] cosL = new double[W], sinL = new double[W];
    for (int x = 0; x < W; x++) {
      // Longitude runs from -π to π across pixel centres, and latitude runs from π/2 at the top to
      // -π/2 at the bottom.
      double lon = (x + 0.5) / W * 2 * Math.PI - Math.PI;
      cosL[x] = Math.Cos(lon); sinL[x] = Math.Sin(lon);
    }
    // bases

    double[] fx0 = new double[NF], fy0 = new double[NF], fz0 = new double[NF];
    double[] ux0 = new double[NF], uy0 = new double[NF], uz0 = new double[NF];
    double[] rx0 = new double[NF], ry0 = new double[NF], rz0 = new double[NF];
    for (int c = 0; c < NF; c++) {
      fx0[c] = fc[c][0]; fy0[c] = fc[c][1]; fz0[c] = fc[c][2];
      ux0[c] = up[c][0]; uy0[c] = up[c][1]; uz0[c] = up[c][2];
      rx0[c] = rt[c][0]; ry0[c] = rt[c][1]; rz0[c] = rt[c][2];
    }
    // Each row writes only its own slice of outp, and the shared arrays are only read.
    Parallel.For(0, H, delegate(int y) {
      double lat = Math.PI / 2 - (y + 0.5) / H * Math.PI;
      double sl = Math.Sin(lat), cl = Math.Cos(lat);
      for (int x = 0; x < W; x++) {
        double dx = cl * cosL[x], dy = cl * sinL[x], dz = sl;
        // The horizontal parts go along F and R, and the vertical part sl goes onto z.
        double vx = dx * F[0] + dy * R[0], vy = dx * F[1] + dy * R[1], vz = dx * F[2] + dy * R[2] + sl;
        int best = 0; double bestd = -2;
        for (int c = 0; c < NF; c++) { double d = vx * fx0[c] + vy * fy0[c] + vz * fz0[c]; if (d > bestd) { bestd = d; best = c; } }
        // Dividing by the forward component projects onto the face plane, so rr and uu lie in
        // -1..1.
        double rr = (vx * rx0[best] + vy * ry0[best] + vz * rz0[best]) / bestd;
        double uu = (vx * ux0[best] + vy * uy0[best] + vz * uz0[best]) / bestd;
        // Maps -1..1 onto 0..N-1, with uu flipped because image rows grow downward. For example,
        // rr=0 with N=512 gives fx=255.5, x0=255 and u=0.5.
        double fx = (rr + 1) / 2 * (N - 1), fy = (1 - uu) / 2 * (N - 1);
        // Clamping to N-2 keeps x0+1 and y0+1 inside the face.
        int x0 = (int)fx; if (x0 < 0) x0 = 0; if (x0 > N - 2) x0 = N - 2;
        int y0 = (int)fy; if (y0 < 0) y0 = 0; if (y0 > N - 2) y0 = N - 2;
        double u = fx - x0, v = fy - y0;
        int[] f = px[best];
        int p00 = f[y0 * N + x0], p10 = f[y0 * N + x0 + 1], p01 = f[(y0 + 1) * N + x0], p11 = f[(y0 + 1) * N + x0 + 1];
        int res = 0;
        // Interpolates blue, green and red separately and rounds each one.
        for (int sh = 0; sh <= 16; sh += 8) {
          double a = ((p00 >> sh) & 0xFF) * (1 - u) + ((p10 >> sh) & 0xFF) * u;
          double bq = ((p01 >> sh) & 0xFF) * (1 - u) + ((p11 >> sh) & 0xFF) * u;
          res |= (((int)(a * (1 - v) + bq * v + 0.5)) & 0xFF) << sh;
        }
        outp[y * W + x] = unchecked((int)0xFF000000) | res;
      }
    });
    using (Bitmap img = new Bitmap(W, H, PixelFormat.Format24bppRgb)) {
      Rectangle r = new Rectangle(0, 0, W, H);
      using (Bitmap tmp = new Bitmap(W, H, PixelFormat.Format32bppArgb)) {
        BitmapData bd = tmp.LockBits(r, ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
        Marshal.Copy(outp, 0, bd.Scan0, outp.Length);
        tmp.UnlockBits(bd);
        using (Graphics gg = Graphics.FromImage(img)) gg.DrawImage(tmp, 0, 0, W, H);
      }
      ImageCodecInfo jpg = Array.Find(ImageCodecInfo.GetImageEncoders(), delegate(ImageCodecInfo e) { return e.MimeType == "image/jpeg"; });
      EncoderParameters ep = new EncoderParameters(1);
      ep.Param[0] = new EncoderParameter(Encoder.Quality, 95L);
      img.Save(saida, jpg, ep);
    }
    return "ok";
  }
}
