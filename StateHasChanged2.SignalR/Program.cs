/*
 * Hosts a web app that registers SignalR and serves SignalRHub at /signalrhub.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using StateHasChanged2.SignalR;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddSignalR();

var app = builder.Build();
app.MapHub<SignalRHub>("/signalrhub");
app.Run();
