// The start: does the viewer's part and no more. It loads a guide's data from DATA_FOLDER,
// makes its host with a LicenseManager on LICENSE_FOLDER, then hands each line of standard
// input to Handle and writes the reply on its own line until the input ends.
// The maker's public key is not part of these sources, so the LicenseManager gets an empty
// key: every licence is refused ("missing" with no file, "invalid" for any text installed),
// and the data requests answer "A valid license is required.".
using Nortalix.Pricing;

if (args.Length != 3 || args[0] is not ("offset" or "digital"))
{
    Console.Error.WriteLine("usage: Example offset|digital DATA_FOLDER LICENSE_FOLDER");
    return 2;
}

Stream Open(string name) => File.OpenRead(Path.Combine(args[1], name));

StaticPages pages;
using (var json = Open("pages.json")) pages = StaticPages.Load(json);

IGuideHost host;
if (args[0] == "offset")
{
    using var json = Open("offset.json");
    var data = PricingData.Load(json);
    host = new OffsetHost(data, new LicenseManager(args[2], "offset", data.GuideYear, ""), pages);
}
else
{
    using var json = Open("digital.json");
    var data = DigitalData.Load(json);
    host = new DigitalHost(data, new LicenseManager(args[2], "digital", data.GuideYear, ""), pages);
}

string? line;
while ((line = Console.ReadLine()) != null) Console.WriteLine(host.Handle(line));
return 0;
