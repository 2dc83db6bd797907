/*
 * Starts the file named by the first argument, passing the rest as its command line; with no
 * argument or a missing file it returns silently.
 */
using System.Linq;

namespace RunCmd {
    class Program {
        static void Main(string[] args) {
            if (args.Length == 0) {
                return;
            }
            string target1 = args[0];
            if (!System.IO.File.Exists(target1)) {
                return;
            }

            string sp = string.Join(" ", args.Skip(1).Select(a => {
                // Wraps arguments that contain a space in quotes so each stays one argument.
                if (a.Contains(" ")) {
                    return "\"" + a + "\"";
                } else {
                    return a;
                }
            }));

            try {
                System.Diagnostics.Process.Start(target1, sp);
            } catch (System.Exception ex) {
                System.Console.WriteLine("エラー: " + ex.GetType().Name + ": " + ex.Message);
                System.Environment.Exit(9);
            }
            return;
        }
    }
}
