// The web program on its own: the site with no printers, so its pages offer the PDF to print.
Tago.Web.Site.Build(args).Run();
