// Stand-in for the app's web API: everything in memory, on http://localhost:5183.
ApiStandIn.ApiServer.Build(Console.Out, args).Run();
