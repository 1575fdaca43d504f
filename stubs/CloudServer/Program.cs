// Stand-in for the maker's cloud: entry point of the local server (see CloudServerApp).
CloudServer.CloudServerApp.Build(args).Run();
