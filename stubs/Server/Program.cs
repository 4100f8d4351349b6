// Stand-in for the game's avatar server: the entry point (https://localhost:7114 unless --urls says otherwise).
GiiServer.AvatarServer.Build(args).Run();
