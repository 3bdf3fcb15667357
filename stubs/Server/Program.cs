// Stand-in for the GarveDor cloud web API (ASP.NET Core on loopback, seeded from a JSON data file).
// This file: start-up, routing and the checks every call goes through.
//
// Routes: /{host}/Token and /{host}/{controller}/{action}, case-insensitive; {host} (api, dev, int, ...) is
// ignored. GET and POST are both accepted on every route. Arguments come from the query string (taken raw,
// as the app does not URL-encode it), a form body (keys may repeat) or a JSON object body (keys in any case).
//
// Authentication: /Token issues a random bearer token kept in memory. Every other route needs
// "Authorization: Bearer <token>" or replies 401, except these anonymous ones, which the app calls in
// Bluetooth-only mode or before a login (the real server may protect some of them; the stand-in does not):
//   Token, security/SendResetPasswordLink, usersettings/GetUnitGroupsAnon, utility/GetVersion,
//   datahubmanager/SensorType, datahubmanager/GetCfgModels, datahubmanager/GetAllCfgRulesAllModels,
//   equipment/GetAllSoilTypes, equipment/GetTimeZoneInfo.
// Customer: "X-Spectrum-App: QUASATRO/<id>" selects it; 0 or no header = the user's current customer. A
// customer outside the user's account list (admins may use any) gives 403. Read-only users get 403 on writes.
//
// Run: dotnet run --project stubs/Server -- --urls http://127.0.0.1:5080 [--data FILE]
// (default data: data.json beside the build output).
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace GarveDor.Server
{
    public sealed class Route
    {
        public bool Anonymous { get; set; }
        public bool Write { get; set; }
        public Func<Call, Reply> Handler { get; set; }
    }

    public static class Program
    {
        private static readonly Dictionary<string, Route> _routes = CreateRoutes();

        private static Dictionary<string, Route> CreateRoutes()
        {
            var routes = new Dictionary<string, Route>(StringComparer.OrdinalIgnoreCase);
            AccountRoutes.Register(routes);
            ReferenceRoutes.Register(routes);
            EquipmentRoutes.Register(routes);
            ReportRoutes.Register(routes);
            return routes;
        }

        public static void On(this Dictionary<string, Route> routes, string path, Func<Call, Reply> handler, bool anonymous = false, bool write = false)
        {
            routes[path] = new Route { Handler = handler, Anonymous = anonymous, Write = write };
        }

        public static WebApplication Build(string[] args)
        {
            string dataFile = null;
            var rest = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--data" && i + 1 < args.Length)
                {
                    dataFile = args[++i];
                }
                else if (args[i].StartsWith("--data=", StringComparison.Ordinal))
                {
                    dataFile = args[i].Substring(7);
                }
                else
                {
                    rest.Add(args[i]);
                }
            }
            var store = Store.Load(Path.GetFullPath(dataFile ?? Path.Combine(AppContext.BaseDirectory, "data.json")));

            var builder = WebApplication.CreateBuilder(rest.ToArray());
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            builder.Services.AddSingleton(store);
            var app = builder.Build();
            app.Map("/{host}/Token", ctx => HandleAsync(ctx, store, "Token"));
            app.Map("/{host}/{controller}/{action}", ctx =>
                HandleAsync(ctx, store, ctx.GetRouteValue("controller") + "/" + ctx.GetRouteValue("action")));
            return app;
        }

        private static void Main(string[] args) => Build(args).Run();

        private static async Task HandleAsync(HttpContext ctx, Store store, string path)
        {
            Reply reply;
            try
            {
                if (!_routes.TryGetValue(path, out Route route))
                {
                    throw new ApiException(404, "No such API route: " + path);
                }
                var args = await Args.ReadAsync(ctx.Request);
                lock (store.Sync)
                {
                    reply = Dispatch(ctx.Request, store, route, args);
                }
            }
            catch (ApiException e)
            {
                reply = Reply.Error(e.Status, e.Message);
            }
            ctx.Response.StatusCode = reply.Status;
            if (reply.Body == null)
            {
                ctx.Response.ContentLength = 0;
                return;
            }
            ctx.Response.ContentType = "application/json; charset=utf-8";
            await ctx.Response.WriteAsync(reply.Body);
        }

        private static Reply Dispatch(HttpRequest request, Store store, Route route, Args args)
        {
            var call = new Call { Store = store, Args = args };
            string auth = request.Headers.Authorization.ToString();
            string token = auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? auth.Substring(7).Trim() : null;
            call.User = store.UserForToken(token);
            if (!route.Anonymous)
            {
                if (call.User == null)
                {
                    return Reply.Error(401, "Authorization has been denied for this request.");
                }
                string header = request.Headers["X-Spectrum-App"].ToString();
                call.Customer = store.ResolveCustomer(call.User, header);
                if (call.Customer == null)
                {
                    return Reply.Error(403, "This user has no access to customer " + header + ".");
                }
                if (route.Write && call.User.Bool("IsReadOnly"))
                {
                    return Reply.Error(403, "This user has read-only access.");
                }
            }
            try
            {
                return route.Handler(call);
            }
            catch (ApiException e)
            {
                return Reply.Error(e.Status, e.Message);
            }
        }
    }
}
