// Stand-in for the vendor's server: sign-in, devices, control channel and session relay, in memory.
using CalveTia.ServerStub;

ServerStub.Build(args, new StubStore()).Run();
