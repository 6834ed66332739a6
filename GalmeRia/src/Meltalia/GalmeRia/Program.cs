/*
 * Runs GalmeRia with default connection data when exactly one integer argument is given.
 */
using System;

namespace Meltalia.GalmeRia {
    class Program {
        static void Main(string[] args) {
            if (args.Length == 1) {
                GalmeRia app = new GalmeRia(new MelretraIOSSConnectionData());
                app.Run(Int32.Parse(args[0]));
            }
        }
    }
}
