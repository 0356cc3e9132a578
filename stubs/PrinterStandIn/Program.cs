// A stand-in for the Windows program (Tago.Windows), not the program itself: it runs the site
// as that program does, with a folder of printers (the Printers setting) in place of Windows and
// its printers, and without the window.
using Microsoft.Extensions.Configuration;
using Tago.PrinterStandIn;
using Tago.Web;

var printers = new FolderPrinters(new ConfigurationBuilder().AddCommandLine(args).Build()["Printers"] ?? "printers");
Site.Build(args, printers).Run();
