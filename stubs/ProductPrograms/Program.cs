// Stand-in for the product's other programs that the service launches by path: the local export
// connector (VNExtConnector.exe), the utilities (VNConfigUtils.exe) and network discovery
// (MqSWDisc.exe) are not among these files. The service's build places this one program under
// those names; run, it appends the time, the name it was run by and its arguments to launches.log
// in its own folder, and exits.
using System;
using System.IO;

static class ProductProgram
{
    static void Main(string[] args)
    {
        string self = typeof(ProductProgram).Assembly.Location;
        File.AppendAllText(Path.Combine(Path.GetDirectoryName(self), "launches.log"),
            DateTime.Now.ToString("s") + " " + Path.GetFileName(self) + " " + string.Join(" ", args) + Environment.NewLine);
    }
}
