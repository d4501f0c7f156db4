/*
 * Flattens an equirectangular frame onto an opaque sky gradient and resizes it for output. Fazer
 * reads the pixels as 32-bit ARGB and decides from a sample whether the alpha channel counts. It
 * then blends each pixel over the colour Ceu gives for that row, scales the result to W×H and
 * writes JPEG or PNG depending on the extension.
 */
using System; using System.Drawing; using System.Drawing.Imaging; using System.Runtime.InteropServices;

public static class OrbAcabar {
  // céu de horizonte por clima
  private static void Ceu(int clima, double t, out int r, out int g, out int b) {
    // Each stop is {t, r, g, b}, where t runs from 0 at the top row to 1 at the bottom.
    double[][] pontos;
    switch (clima) {
      case 1: pontos = new double[][] { new double[] {0, 62, 118, 205}, new double[] {1, 178, 210, 240} }; break; // limpo
      case 2: pontos = new double[][] { new double[] {0, 104, 140, 196}, new double[] {0.65, 214, 196, 176}, new double[] {1, 250, 190, 128} }; break;
      case 3: pontos = new double[][] { new double[] {0, 18, 36, 92}, new double[] {0.7, 70, 96, 158}, new double[] {1, 232, 150, 112} }; break;
      case 4: pontos = new double[][] { new double[] {0, 6, 10, 26}, new double[] {1, 30, 40, 74} }; break; // noturno
      // Any clima outside 1-4 gives white, so transparent areas turn white.
      default: r = g = b = 255; return;
    }
    // The search stops at the segment that holds t, and i never passes Length-2, so i+1 is always
    // a valid stop. For example, with clima 2 and t=0.8, i moves to 1 because 0.8 > 0.65; then f =
    // 0.15/0.35 ≈ 0.43 and r ≈ 214 + 36·0.43 ≈ 229.
    int i = 0;
    while (i < pontos.Length - 2 && t > pontos[i + 1][0]) i++;
    // Math.Max avoids dividing by zero on a zero-width segment, and the clamp holds the end
    // colours outside the stops.
    double f = (t - pontos[i][0]) / Math.Max(1e-6, pontos[i + 1][0] - pontos[i][0]);
    f = Math.Max(0, Math.Min(1, f));
    r = (int)(pontos[i][1] + (pontos[i + 1][1] - pontos[i][1]) * f);
    g = (int)(pontos[i][2] + (pontos[i + 1][2] - pontos[i][2]) * f);
    b = (int)(pontos[i][3] + (pontos[i + 1][3] - pontos[i][3]) * f);
  }

  // entrada: frame equirretangular, com alfa; clima: 1-4 (outro = branco)
  public static string Fazer(string entrada, string saida, int W, int H, int clima) {
    using (Bitmap src = new Bitmap(entrada)) {
      int sw = src.Width, sh = src.Height;
      Rectangle full = new Rectangle(0, 0, sw, sh);
      int[] px = new int[sw * sh];
      using (Bitmap tmp = src.Clone(full, PixelFormat.Format32bppArgb)) {
        BitmapData bd = tmp.LockBits(full, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        Marshal.Copy(bd.Scan0, px, 0, px.Length);
        tmp.UnlockBits(bd);
      }
      // Checks every seventh pixel. If at least 97% of these samples are under half opacity, alpha
      // is ignored and every pixel is treated as opaque.
      long transparentes = 0;
      long total = px.Length / 7;
      for (int i = 0; i < px.Length; i += 7) if (((px[i] >> 24) & 0xFF) < 128) transparentes++;
      bool comAlfa = transparentes < total * 0.97;

      for (int y = 0; y < sh; y++) {
        int r, g, b;
        Ceu(clima, (double)y / sh, out r, out g, out b);
        for (int x = 0; x < sw; x++) {
          int idx = y * sw + x;
          int p = px[idx];
          int a = comAlfa ? ((p >> 24) & 0xFF) : 255;
          int pr = (p >> 16) & 0xFF, pg = (p >> 8) & 0xFF, pb = p & 0xFF;
          // Blends straight alpha over the sky: a=128 and pr=200 over a sky r of 62 gives
          // 200·0.502 + 62·0.498 ≈ 131.
          if (a < 255) {
            double f = a / 255.0;
            pr = (int)(pr * f + r * (1 - f));
            pg = (int)(pg * f + g * (1 - f));
            pb = (int)(pb * f + b * (1 - f));
          }
          px[idx] = unchecked((int)0xFF000000) | (pr << 16) | (pg << 8) | pb;
        }
      }

      using (Bitmap planar = new Bitmap(sw, sh, PixelFormat.Format32bppArgb)) {
        BitmapData bd2 = planar.LockBits(full, ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
        Marshal.Copy(px, 0, bd2.Scan0, px.Length);
        planar.UnlockBits(bd2);

        using (Bitmap saidaB = new Bitmap(W, H, PixelFormat.Format24bppRgb)) {
          using (Graphics gr = Graphics.FromImage(saidaB)) {
            gr.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            gr.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            gr.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
            gr.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
            using (ImageAttributes wrap = new ImageAttributes()) {
              // Mirrored wrapping gives the bicubic filter real pixels past the borders, so it
              // does not blend transparent black into the edges.
              wrap.SetWrapMode(System.Drawing.Drawing2D.WrapMode.TileFlipXY);
              gr.DrawImage(planar, new Rectangle(0, 0, W, H), 0, 0, sw, sh, GraphicsUnit.Pixel, wrap);
            }
            if (saida.ToLower().EndsWith(".jpg") || saida.ToLower().EndsWith(".jpeg")) {
              ImageCodecInfo jpg = Array.Find(ImageCodecInfo.GetImageEncoders(), delegate(ImageCodecInfo e) { return e.MimeType == "image/jpeg"; });
              EncoderParameters ep = new EncoderParameters(1);
              ep.Param[0] = new EncoderParameter(Encoder.Quality, 95L);
              saidaB.Save(saida, jpg, ep);
            } else {
              saidaB.Save(saida, ImageFormat.Png);
            }
          }
        }
      }
    }
    return "ok";
  }
}
