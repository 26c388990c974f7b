// Stand-in for the GitHub, GitLab and Git LFS servers (see StandInServer.cs): not a real host.
// dotnet run --project stubs/HostingServer -- --urls http://127.0.0.1:PORT
var app = Graft.Stubs.Hosting.StandInServer.Build(args);
await app.StartAsync();
Console.WriteLine("listening on " + string.Join(" ", app.Urls));
await app.WaitForShutdownAsync();
