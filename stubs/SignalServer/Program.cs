// STAND-IN for the signaling server (Program.DefaultServer), which can't be had here. Not the real
// service: it does, in memory, just what the client's code sends and reads. Start it with
//   dotnet run --project stubs/SignalServer -- --urls http://127.0.0.1:5080
await ZenbeZa.Stubs.SignalServer.Build(args).RunAsync();
