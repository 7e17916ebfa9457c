// Stand-in for the outside servers SyneNix talks to, for running the launcher on one machine:
// the CalbeTia auth/player, launcher and content APIs, Mojang's version manifest and downloads (through
// ResourceMirrorBaseUrl), and the stand-in Minecraft client and server jars. It is not the real service.
// Usage: dotnet run --project stubs/CalbeTia.Stub -- --port <port> [--seed <seed.json>]
CalbeTia.Stub.StubServer.Build(args).Run();
