// Stand-in for the DraroVia filter service: serves DraroViaGRPC over HTTP/2 on localhost:5200
// (or --urls), with profiles from data.json and all other state in memory.
using DraroVia.Stub;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddGrpc();
builder.Services.AddSingleton<DraroViaStubService>();

var app = builder.Build();
app.MapGrpcService<DraroViaStubService>();
app.Run();
