// STAND-IN, not the real thing: a small local replacement for the EventPlayer backend and its
// sound-effect CDN, which cannot be reached from here. It serves every route that ApiClient and
// SoundEffectPackInstaller call, in the shapes they read, from an in-memory store:
// - every /api request is checked against X-Timestamp and X-Signature exactly as ApiClient signs it;
// - verification codes are written to this console (it stands in for the SMS/mail gateway);
// - plans, sound-effect labels and the latest release come from the files in data/;
// - orders stay unpaid: this is a billing stand-in. No route marks an order paid; only a test that
//   runs the server in-process may, by calling StandInServer.MarkPaid itself;
// - the pack manifest and zip are built at start from data/sfx, with real SHA-256, and the zip is
//   served with HTTP Range support so downloads can resume.
// Start: dotnet run --project stubs/Server -- --urls http://127.0.0.1:5080
using EventPlayer.StandInServer;

var app = StandInServer.Build(args, Path.Combine(AppContext.BaseDirectory, "data"));
app.Run();
