using System;
using System.Windows.Forms;

namespace MuertosSaver {

static class Program {
    // no argument or /s runs the saver; /c (settings) and /p (preview) have nothing to show
    [STAThread]
    static void Main(string[] args) {
        if (args.Length > 0 && !args[0].ToLowerInvariant().StartsWith("/s")) return;
        Application.Run(new Saver());
    }
}

} // namespace
