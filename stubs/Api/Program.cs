// Stands in for the company's server: run with --urls http://127.0.0.1:PORT.
LordeTor.Stubs.Api.ApiServer.Build(args).Run();
