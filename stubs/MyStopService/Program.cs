using MyStopService;
// Starts the service stand-in: dotnet run --project stubs/MyStopService -- --urls http://127.0.0.1:5080
ServiceHost.Create(args).Run();
