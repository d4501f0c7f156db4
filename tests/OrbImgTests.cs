/*
 * Tests the image tool by calling OrbImgMain.Main with argument arrays as a command line would,
 * for its subcommands acabar, equi, copiar and compor. Each test draws its input images with GDI+
 * into its own temporary directory, runs one or more commands, then checks the exit code, the
 * printed line and sampled pixel colours. The exit codes checked are 0 for success, 1 with an
 * "ERRO: " line for a failed command, and 2 with "uso invalido" for bad arguments. Parallel runs
 * are turned off because Rodar swaps Console.Out, which the whole process shares.
 */
using System; using System.IO; using System.Drawing; using System.Drawing.Imaging; using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class OrbImgTests : IDisposable {
  /// <summary>
  /// xUnit builds a new instance for each test, so each test gets its own empty folder under a
  /// fresh GUID.
  /// </summary>
  private readonly string dir = Path.Combine(Path.GetTempPath(), "orbimg-" + Guid.NewGuid().ToString("N"));
  public OrbImgTests() { Directory.CreateDirectory(dir); }
  /// <summary>
  /// Recursive delete removes every file the test wrote, including command outputs.
  /// </summary>
  public void Dispose() { Directory.Delete(dir, true); }

  private string P(string nome) { return Path.Combine(dir, nome); }

  // Calls the start as the driver does and returns the exit code and the printed line.
  private static int Rodar(out string saida, params string[] a) {
    TextWriter antes = Console.Out; StringWriter sw = new StringWriter();
    // Console.Out is process-wide; the finally restores it even when Main throws, so later tests
    // print normally.
    Console.SetOut(sw);
    // Trim drops the trailing newline, so callers compare against the bare word, such as "ok".
    try { int rc = OrbImgMain.Main(a); saida = sw.ToString().Trim(); return rc; } finally { Console.SetOut(antes); }
  }

  // Draws a w×h PNG whose pixel colour is cor(x, y).
  private string Desenhar(string nome, int w, int h, Func<int, int, Color> cor) {
    // The ARGB format keeps the alpha from cor, and PNG stores it, which the transparency tests
    // rely on.
    using (Bitmap b = new Bitmap(w, h, PixelFormat.Format32bppArgb)) {
      for (int y = 0; y < h; y++) for (int x = 0; x < w; x++) b.SetPixel(x, y, cor(x, y));
      b.Save(P(nome), ImageFormat.Png);
    }
    return P(nome);
  }

  /// <summary>
  /// Disposing the Bitmap releases GDI+'s lock on the file so it can be rewritten or deleted later.
  /// </summary>
  private static Color Pixel(string caminho, int x, int y) { using (Bitmap b = new Bitmap(caminho)) return b.GetPixel(x, y); }

  /// <summary>
  /// Each channel may differ by up to tol and alpha is ignored; a tol of 0 requires an exact match.
  /// </summary>
  private static void Perto(int r, int g, int b, Color c, int tol) {
    Assert.True(Math.Abs(c.R - r) <= tol && Math.Abs(c.G - g) <= tol && Math.Abs(c.B - b) <= tol,
      string.Format("esperado {0},{1},{2} e veio {3},{4},{5}", r, g, b, c.R, c.G, c.B));
  }

  [Fact]
  public void AcabarPoeCeuOndeHaTransparencia() {
    // Left half is opaque red and right half fully transparent.
    string e = Desenhar("frame.png", 64, 64, (x, y) => x < 32 ? Color.FromArgb(255, 200, 20, 20) : Color.FromArgb(0, 0, 0, 0));
    string s;
    // Output is 32×16, so x=4 falls on the opaque half and keeps the frame colour, while x=28
    // lands on sky, sampled at the top and bottom rows.
    Assert.Equal(0, Rodar(out s, "acabar", e, P("ceu.png"), "32", "16", "1"));
    Assert.Equal("ok", s);
    using (Bitmap b = new Bitmap(P("ceu.png"))) {
      Assert.Equal(ImageFormat.Png, b.RawFormat);
      Assert.Equal(new Size(32, 16), b.Size);
      Perto(200, 20, 20, b.GetPixel(4, 8), 3);
      Perto(62, 118, 205, b.GetPixel(28, 0), 6);
      Perto(178, 210, 240, b.GetPixel(28, 15), 6);
    }
  }

  [Fact]
  public void AcabarRegrasDeFormatoClimaEAlfa() {
    string s;
    string e = Desenhar("meio.png", 40, 40, (x, y) => x < 20 ? Color.FromArgb(255, 0, 0, 0) : Color.FromArgb(0, 0, 0, 0));
    // clima fora de 1-4: céu branco; .jpg dá JPEG
    Assert.Equal(0, Rodar(out s, "acabar", e, P("branco.JPG"), "40", "40", "9"));
    using (Bitmap b = new Bitmap(P("branco.JPG"))) { Assert.Equal(ImageFormat.Jpeg, b.RawFormat); Perto(255, 255, 255, b.GetPixel(30, 20), 4); }
    // clima 2 tem três chaves: t = 33/40 = 0,825 fica no meio do segundo trecho
    Assert.Equal(0, Rodar(out s, "acabar", e, P("c2.png"), "40", "40", "2"));
    Perto(232, 193, 152, Pixel(P("c2.png"), 30, 33), 3);
    // 97% ou mais transparente: o alfa não conta e as cores do frame ficam
    e = Desenhar("quase.png", 40, 40, (x, y) => x == 0 && y == 0 ? Color.FromArgb(255, 10, 200, 30) : Color.FromArgb(100, 10, 200, 30));
    Assert.Equal(0, Rodar(out s, "acabar", e, P("proprio.png"), "40", "40", "1"));
    Perto(10, 200, 30, Pixel(P("proprio.png"), 20, 20), 3);
  }

  // Six one-colour faces: forward, back, left, right, up, down.
  private string Lista(int faces) {
    string[] linhas = { "1 0 0 0 0 1", "-1 0 0 0 0 1", "0 1 0 0 0 1", "0 -1 0 0 0 1", "0 0 1 -1 0 0", "0 0 -1 1 0 0" };
    Color[] cores = { Color.FromArgb(200, 30, 30), Color.FromArgb(30, 200, 30), Color.FromArgb(30, 30, 200),
                      Color.FromArgb(200, 200, 30), Color.FromArgb(30, 200, 200), Color.FromArgb(200, 30, 200) };
    string texto = "1 0 0 0 -1 0\n";
    // The lambda captures the loop variable, but Desenhar calls it at once, so each face gets the
    // colour of its own iteration.
    for (int i = 0; i < faces; i++) texto += Desenhar("f" + i + ".png", 16, 16, (x, y) => cores[i]) + "|" + linhas[i] + "\n";
    File.WriteAllText(P("lista.txt"), texto);
    return P("lista.txt");
  }

  [Fact]
  public void EquiJuntaAsSeisFaces() {
    string s;
    // A width of 64 yields a 64×32 image: the centre shows the forward face, x=48 the right face,
    // x=16 the left face, and the top row the up face. A tolerance of 8 absorbs JPEG loss.
    Assert.Equal(0, Rodar(out s, "equi", Lista(6), P("equi.jpg"), "64"));
    Assert.Equal("ok", s);
    using (Bitmap b = new Bitmap(P("equi.jpg"))) {
      Assert.Equal(ImageFormat.Jpeg, b.RawFormat);
      Assert.Equal(new Size(64, 32), b.Size);
      Perto(200, 30, 30, b.GetPixel(32, 16), 8);
      Perto(200, 200, 30, b.GetPixel(48, 16), 8);
      Perto(30, 30, 200, b.GetPixel(16, 16), 8);
      Perto(30, 200, 200, b.GetPixel(10, 0), 8);
    }
  }

  [Fact]
  public void EquiComListaCurtaDaErro() {
    string s;
    Assert.Equal(1, Rodar(out s, "equi", Lista(2), P("equi.jpg"), "64"));
    Assert.StartsWith("ERRO: ", s);
  }

  // The clipboard is used as the program does, from an STA thread; it needs an X display.
  [Fact]
  public void CopiarPoeAImagemNoClipboard() {
    string e = Desenhar("c.png", 8, 8, (x, y) => Color.Orange);
    int rc = 0, rcFalta = 0; string s = null, sFalta = null;
    // Results go out through captured locals and are asserted after Join, so failures are raised
    // on the test thread.
    Thread t = new Thread(() => { rc = Rodar(out s, "copiar", e); rcFalta = Rodar(out sFalta, "copiar", P("nao.png")); });
    t.SetApartmentState(ApartmentState.STA); t.Start(); t.Join();
    Assert.Equal("ok", s); Assert.Equal(0, rc);
    Assert.StartsWith("ERRO: ", sFalta); Assert.Equal(1, rcFalta);
  }

  [Fact]
  public void ComporPintaReflexosEspelhados() {
    Color[] mascara = { Color.FromArgb(255, 0, 0), Color.FromArgb(0, 255, 0), Color.FromArgb(0, 0, 255), Color.FromArgb(128, 128, 128) };
    string f = Desenhar("final.png", 6, 4, (x, y) => Color.FromArgb(40, 40, 40));
    // Mask rows are red, green, blue and grey, from top to bottom.
    string m = Desenhar("m.png", 6, 4, (x, y) => mascara[y]);
    string r0 = Desenhar("r0.png", 6, 4, (x, y) => x == 0 ? Color.White : Color.FromArgb(100, 50, 0));
    string r1 = Desenhar("r1.png", 6, 4, (x, y) => Color.FromArgb(0, 0, 100));
    string s;
    // The trailing '|' leaves an empty third entry in the list. The final image is rewritten in
    // place.
    Assert.Equal(0, Rodar(out s, "compor", f, m, r0 + "|" + r1 + "|"));
    Assert.Equal("12", s);
    // Row 0 at x=5 gets r0's white column 0, so the reflection is mirrored horizontally. Rows 2
    // and 3 keep their 40 grey.
    Perto(252, 252, 253, Pixel(f, 5, 0), 0);
    Perto(112, 68, 23, Pixel(f, 0, 0), 0);
    Perto(22, 23, 113, Pixel(f, 2, 1), 0);
    Perto(40, 40, 40, Pixel(f, 0, 2), 0);
    Perto(40, 40, 40, Pixel(f, 5, 3), 0);
  }

  [Fact]
  public void ComporComMascaraDeOutroTamanhoDaMenosUm() {
    string f = Desenhar("final.png", 6, 4, (x, y) => Color.FromArgb(40, 40, 40));
    string m = Desenhar("m.png", 5, 4, (x, y) => Color.Red);
    byte[] antes = File.ReadAllBytes(f);
    string s;
    // A 5-wide mask against a 6-wide final still exits 0, but it prints -1 and leaves the final
    // file unchanged byte for byte.
    Assert.Equal(0, Rodar(out s, "compor", f, m, f));
    Assert.Equal("-1", s);
    Assert.Equal(antes, File.ReadAllBytes(f));
  }

  [Fact]
  public void UsoInvalido() {
    string s;
    // The three cases are no arguments, an unknown command, and acabar with too few arguments.
    Assert.Equal(2, Rodar(out s)); Assert.Equal("uso invalido", s);
    Assert.Equal(2, Rodar(out s, "girar", "a.png")); Assert.Equal("uso invalido", s);
    Assert.Equal(2, Rodar(out s, "acabar", "a.png", "b.png")); Assert.Equal("uso invalido", s);
  }
}
