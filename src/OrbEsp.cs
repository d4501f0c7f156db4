using System; using System.Runtime.InteropServices; using System.IO;
using System.Drawing; using System.Drawing.Imaging; using System.Drawing.Drawing2D;

// OrbEsp: pinta pixels de cor pura (vermelho/verde/azul) com reflexos laterais ditados por uma máscara.
// Contrato:
//   Lê a final e a máscara (mesmo tamanho). Para cada pixel da máscara:
//     · vermelho dominante → reflexo (reflexos[0]); verde → reflexos[1]; azul → reflexos[2]; resto intocado.
//     · o reflexo entra com flip horizontal, ×0,90 mais um pequeno acréscimo por canal, opaco.
//   Reescreve a final. Devolve nº de pixels pintados, -1 se os tamanhos diferem.
public static class OrbEsp {
  private static int[] Ler(Bitmap b, out int w, out int h) {
    w = b.Width; h = b.Height;
    Rectangle r = new Rectangle(0, 0, w, h);
    using (Bitmap c = b.Clone(r, PixelFormat.Format32bppArgb)) {
      BitmapData bd = c.LockBits(r, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
      int[] px = new int[w * h];
      Marshal.Copy(bd.Scan0, px, 0, px.Length);
      c.UnlockBits(bd);
      return px;
    }
  }

  public static int Compor(string final, string mascara, string reflexos) {
    int fw, fh, mw, mh;
    int[] fpx, mpx;
    using (Bitmap fb = new Bitmap(final)) fpx = Ler(fb, out fw, out fh);
    using (Bitmap mb = new Bitmap(mascara)) mpx = Ler(mb, out mw, out mh);
    if (mw != fw || mh != fh) return -1;
    // The paths are split on '|', and index i serves mask channel i. Empty, missing or wrong-sized
    // entries stay null, and their pixels are left unpainted.
    string[] rp = reflexos.Split('|');
    int[][] refl = new int[rp.Length][];
    for (int i = 0; i < rp.Length; i++) {
      if (rp[i].Length == 0 || !System.IO.File.Exists(rp[i])) continue;
      using (Bitmap rb = new Bitmap(rp[i])) { int rw, rh; int[] rpx = Ler(rb, out rw, out rh); if (rw == fw && rh == fh) refl[i] = rpx; }
    }
    int pintados = 0;
    for (int y = 0; y < fh; y++)
      for (int x = 0; x < fw; x++) {
        int idx = y * fw + x;
        int mp = mpx[idx];
        int mr = (mp >> 16) & 0xFF, mg = (mp >> 8) & 0xFF, mb = mp & 0xFF;
        int canal = -1;
        // A pure-colour test: one channel above 128 and both others below 90. Mixed or dark mask
        // colours match no channel.
        if (mr > 128 && mg < 90 && mb < 90) canal = 0;
        else if (mg > 128 && mr < 90 && mb < 90) canal = 1;
        else if (mb > 128 && mr < 90 && mg < 90) canal = 2;
        // This also covers fewer than three paths, which leaves refl shorter than the channel
        // index.
        if (canal < 0 || canal >= refl.Length || refl[canal] == null) continue;
        int src = refl[canal][y * fw + (fw - 1 - x)]; // flip horizontal
        // Darken to 90% and add a small lift. With src 255: (22950+2260)/100 = 252, so the result
        // stays within a byte.
        int rr = (((src >> 16) & 0xFF) * 90 + 2260) / 100;
        int rg = (((src >> 8) & 0xFF) * 90 + 2320) / 100;
        int rb = ((src & 0xFF) * 90 + 2380) / 100;
        fpx[idx] = unchecked((int)0xFF000000) | (rr << 16) | (rg << 8) | rb;
        pintados++;
      }
    using (Bitmap saida = new Bitmap(fw, fh, PixelFormat.Format32bppArgb)) {
      Rectangle r = new Rectangle(0, 0, fw, fh);
      BitmapData bd = saida.LockBits(r, ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
      Marshal.Copy(fpx, 0, bd.Scan0, fpx.Length);
      saida.UnlockBits(bd);
      if (final.ToLower().EndsWith(".jpg") || final.ToLower().EndsWith(".jpeg")) saida.Save(final, ImageFormat.Jpeg);
      else saida.Save(final, ImageFormat.Png);
    }
    return pintados;
  }
}
