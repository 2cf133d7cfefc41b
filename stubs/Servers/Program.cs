// Starts the stand-in servers that ./test.sh runs beside the tests: the tracing service on
// localhost:8082 and a named-pipe server under the name given as the first argument. It prints
// "Listening" once both accept connections, and runs until it is stopped.
var pipeServer = new NamedPipeServer(args.Length > 0 ? args[0] : "CommonUtilsPipe");
var tracing = TracingService.Start();
_ = pipeServer.RunAsync();
await tracing.StartAsync();
Console.WriteLine("Listening");
await tracing.WaitForShutdownAsync();
