// Stand-in for vswhere.exe, Visual Studio's locator. It lists the instances of the plain file
// instances.txt beside it (beside the file itself, not a link to it), one a line: installation
// version, product id, installation path, separated by tabs. It takes -nologo, -version
// [low,high), -products id... and -property name, and prints that property of each instance
// that matches, one a line.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace VsWhere
{
    static class VsWhere
    {
        static readonly string[] cProperties = { "installationVersion", "productId", "installationPath" };

        [DllImport("libc")]
        static extern IntPtr realpath(string path, IntPtr resolvedPath);

        static void Main(string[] args)
        {
            Version low = null, high = null;
            List<string> products = new List<string>();
            int property = 2;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "-version")
                {
                    string[] range = args[++i].Trim('[', ')').Split(',');
                    low = new Version(range[0]);
                    high = new Version(range[1]);
                }
                else if (args[i] == "-products")
                {
                    while (i + 1 < args.Length && !args[i + 1].StartsWith("-"))
                    {
                        products.Add(args[++i]);
                    }
                }
                else if (args[i] == "-property")
                {
                    property = Array.IndexOf(cProperties, args[++i]);
                }
            }

            // The program starts it through a link of another folder.
            string self = Marshal.PtrToStringAnsi(realpath(typeof(VsWhere).Assembly.Location, IntPtr.Zero));
            string instances = Path.Combine(Path.GetDirectoryName(self), "instances.txt");
            foreach (string line in File.Exists(instances) ? File.ReadAllLines(instances) : new string[0])
            {
                string[] instance = line.Split('\t');
                Version version = new Version(instance[0]);
                if ((low == null || (version >= low && version < high))
                    && (products.Count == 0 || products.Contains(instance[1])))
                {
                    Console.WriteLine(instance[property]);
                }
            }
        }
    }
}
