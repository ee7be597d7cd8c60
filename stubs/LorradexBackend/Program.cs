// Stand-in for the Lorradex backend, which can't be had here. The real AI proxy is an
// OpenAI-compatible POST /v1/chat/completions that forwards to Gemini or GPT; this one answers in
// the same chat-completion shape, computing each reply from the request by plain rules (see
// ModelTasks). Registration, billing (always unpaid) and feedback are in BillingStandIn.
// Run it with: dotnet run --project stubs/LorradexBackend --urls http://127.0.0.1:5080
using Lorradex.Backend;

var app = BackendStandIn.Build(args);
app.Run();
