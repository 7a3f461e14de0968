// Stand-in for the control panel's backend, identity server and game server: it serves the built
// app, signs users in and answers the pages' routes from data that it keeps in memory.
ControlPanelBackend.StandIn.Create(args).Run();
