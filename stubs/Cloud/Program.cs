// Stand-ins for the cloud services the program calls (see README): the licence server
// (Licence.cs), AmoCRM accounts (AmoCrm.cs), the Bitrix24 relay (Relay.cs) and Bitrix24 portals
// (Bitrix24*.cs), all in memory. Usage:
//   dotnet run --project stubs/Cloud -- --urls http://127.0.0.1:5090
using Cloud;

var app = CloudStandIn.Build(args);
await app.RunAsync();

namespace Cloud
{
    public static class CloudStandIn
    {
        /// <summary>The stand-in web program with every part mapped; tests start it on a loopback port.</summary>
        public static WebApplication Build(string[] args)
        {
            var builder = WebApplication.CreateSlimBuilder(args);
            builder.Services.AddSingleton<AmoCrmStore>();
            builder.Services.AddSingleton<RelayStore>();
            builder.Services.AddSingleton<Bitrix24Store>();
            var app = builder.Build();
            Licence.Map(app);
            AmoCrm.Map(app);
            Relay.Map(app);
            Bitrix24.Map(app);
            return app;
        }
    }
}
