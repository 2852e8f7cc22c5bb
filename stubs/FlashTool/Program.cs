// Stand-in for the display's flashing tool, which belongs to the device. It writes nothing, and
// exits 0 when the file named by its last argument lies beside this .exe, else 1.
namespace FlashTool
{
    using System.IO;
    using System.Linq;

    public static class Program
    {
        public static int Main(string[] args)
        {
            var folder = Path.GetDirectoryName(typeof(Program).Assembly.Location);
            return args.Length > 0 && File.Exists(Path.Combine(folder, args.Last())) ? 0 : 1;
        }
    }
}
