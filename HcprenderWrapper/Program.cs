/*
 * Parses the arguments into Options and renders them with Hcprender, returning the result as the
 * exit code.
 */
using System;

namespace HcprenderWrapper
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            Options options;

            try
            {
                options = Options.Parse(args);
            }
            catch (ArgumentException e)
            {
                // An argument error goes to standard output with exit code 1, the same code as a
                // failed render.
                Console.WriteLine(e.Message);

                return 1;
            }

            using (var hcprender = new Hcprender())
            {
                return hcprender.Render(options) ? 0 : 1;
            }
        }
    }
}
