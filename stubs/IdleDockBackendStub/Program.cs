// Stand-in for the IdleDock backend (see StubServer.cs).
// dotnet run --project stubs/IdleDockBackendStub -- --urls http://127.0.0.1:5080
await IdleDock.BackendStub.StubServer.Create(args).RunAsync();
