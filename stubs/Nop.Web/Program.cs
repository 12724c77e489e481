// The start: the stand-in nopCommerce web host (see NopHost).
Nop.Web.NopHost.CreateApp(args).Run();
