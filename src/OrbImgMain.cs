/*
 * Command-line entry point that runs a converter or a clipboard copy based on the first argument
 * and prints the result. It exits with 0 on success, 2 on invalid usage, and 1 with the message on
 * any exception.
 */
using System; using System.IO;

// Programa para o driver: acabar / equi / copiar / compor.
public static class OrbImgMain {
  /// <summary>
  /// Clipboard access needs a single-threaded apartment.
  /// </summary>
  [STAThread]
  public static int Main(string[] a) {
    try {
      if (a.Length >= 6 && a[0] == "acabar") { Console.WriteLine(OrbAcabar.Fazer(a[1], a[2], int.Parse(a[3]), int.Parse(a[4]), int.Parse(a[5]))); return 0; }
      if (a.Length >= 4 && a[0] == "equi") { Console.WriteLine(OrbEqui.Fazer(a[1], a[2], int.Parse(a[3]))); return 0; }
      if (a.Length >= 2 && a[0] == "copiar") { using (System.Drawing.Image img = System.Drawing.Image.FromFile(a[1])) System.Windows.Forms.Clipboard.SetImage(img); Console.WriteLine("ok"); return 0; }
      if (a.Length >= 4 && a[0] == "compor") { Console.WriteLine(OrbEsp.Compor(a[1], a[2], a[3])); return 0; }
      Console.WriteLine("uso invalido"); return 2;
    } catch (Exception e) { Console.WriteLine("ERRO: " + e.Message); return 1; }
  }
}
