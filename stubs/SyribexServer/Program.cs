// Stand-in for the Syribex server (outside code that can't be had here): in-memory, for trying and testing the desktop client.
await SyribexServer.SyribexServerHost.Create(args).RunAsync();
