/*
 * Runs UDP discovery and the peer TCP server on a background thread. It then serves an HTTP API on
 * port 80 that returns the shared message store and sends new messages to discovered peers.
 */
using Newtonsoft.Json;
using Alpha4;
using System.Net.Sockets;
using static Alpha4.Messages;

class Program
{
    static void Main(string[] args)
    {
        // Discover never leaves its receive loop, so it runs on its own thread before app.Run
        // blocks Main.
        Thread t = new Thread(() =>
        { Console.WriteLine("Starting UDP Discovery");

           var p =  TcpudpChat.GetInstance();
            Console.WriteLine("Discovering");
            p.Discover();
        });
        t.Start();
        
        
        var builder = WebApplication.CreateBuilder(args);


        builder.Services.AddEndpointsApiExplorer();
        builder.Services.AddSwaggerGen();

        var app = builder.Build();

        if (app.Environment.IsDevelopment())
        {
            app.UseSwagger();
            app.UseSwaggerUI();
        }

        app.UseHttpsRedirection();

        app.MapGet("/messages", () =>
        {

            return LocalMessages.Value;
        }).WithName("messages").WithOpenApi();
        app.MapPost("/sendMessage", (string message) =>
        {
               var  p = TcpudpChat.GetInstance();
               // SendTcp is not awaited, so the request returns 200 before any peer is contacted.
               p.SendTcp(message);
               return Results.Ok();
        }).WithName("sendMessage").WithOpenApi();
        app.Urls.Add("http://*:80");
        app.Run();
    }
}
