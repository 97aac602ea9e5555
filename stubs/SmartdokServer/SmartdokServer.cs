// Stand-in for Smartdok's REST API, on loopback only: it loads a JSON file of the user and
// password it accepts (HTTP basic) and of its starting records, keeps what it is sent and
// answers from that. Run: dotnet run -- --urls http://127.0.0.1:5080 --data smartdok.json
using System.Text;
using System.Text.Json;
using Fennotor.Sync.Smartdok.ApiModels;

namespace SmartdokServer;

/// <summary>What the server holds; the shapes are the sync's own ApiModels.</summary>
public class SmartdokData
{
    public string UserName { get; set; }
    public string Password { get; set; }
    public List<ProjectModel> Projects { get; set; } = new();
    public List<OrderModel> SubProjects { get; set; } = new();
    public List<DepartmentModel> Departments { get; set; } = new();
    public List<UserModel> Users { get; set; } = new();
    public List<EquipmentModel> Machines { get; set; } = new();
    public List<HourModel> WorkHours { get; set; } = new();
    public HashSet<int> Exported { get; set; } = new();
}

public static class Server
{
    public static void Main(string[] args)
    {
        var app = Build(args, JsonSerializer.Deserialize<SmartdokData>(File.ReadAllText(
            new ConfigurationBuilder().AddCommandLine(args).Build()["data"]), JsonSerializerOptions.Web));
        app.Run();
    }

    public static WebApplication Build(string[] args, SmartdokData data)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        var credentials = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes($"{data.UserName}:{data.Password}"));
        app.Use(async (context, next) =>
        {
            if (context.Request.Headers.Authorization != credentials)
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
            else
                await next();
        });

        app.MapGet("/Projects", (string projectNumber) => Find(data.Projects, p => p.ProjectNumber, projectNumber));
        app.MapPut("/Projects/{id:int}", (int id, ProjectModel project) => Save(data.Projects, id, project, p => p.ProjectNumber, "project number"));

        app.MapGet("/SubProjects", (string subProjectNumber) => Find(data.SubProjects, o => o.SubProjectNumber, subProjectNumber));
        app.MapPost("/Projects/{id:int}/SubProjects", (int id, OrderModel order) =>
        {
            if (!data.Projects.Any(p => p.Id == id)) return Results.NotFound();
            order.ProjectId = id;
            return Save(data.SubProjects, 0, order, o => o.SubProjectNumber, "sub project number");
        });
        app.MapPut("/SubProjects/{id:int}", (int id, OrderModel order) => Save(data.SubProjects, id, order, o => o.SubProjectNumber, "sub project number"));

        app.MapGet("/Departments", (string departmentNumber) => Find(data.Departments, d => d.Number, departmentNumber));
        app.MapGet("/Departments/{id:int}", (int id) => data.Departments.FirstOrDefault(d => d.Id == id) is { } d ? Results.Ok(d) : Results.NotFound());
        app.MapPost("/Departments", (DepartmentModel department) => Save(data.Departments, 0, department, d => d.Number, "department number"));
        app.MapPut("/Departments/{id:int}", (int id, DepartmentModel department) => Save(data.Departments, id, department, d => d.Number, "department number"));

        app.MapGet("/Users", () => Find(data.Users, u => u.UserName, null));
        app.MapPost("/Users", (UserModel user) => Save(data.Users, 0, user, u => u.UserName, "user name"));
        app.MapPut("/Users/{id:int}", (int id, UserModel user) => Save(data.Users, id, user, u => u.UserName, "user name"));

        app.MapGet("/Machines", (string internalNumber) => Find(data.Machines, m => m.InternalNumber, internalNumber));
        app.MapPost("/Machines", (EquipmentModel machine) => Save(data.Machines, 0, machine, m => m.InternalNumber, "internal number"));
        app.MapPut("/Machines/{id:int}", (int id, EquipmentModel machine) => Save(data.Machines, id, machine, m => m.InternalNumber, "internal number"));

        // The lines not yet exported, dated in the range; machine lines only when asked for.
        app.MapGet("/WorkHours", (DateTime fromDate, DateTime toDate, bool includeMachineHours) =>
            Find(data.WorkHours.Where(h => !data.Exported.Contains(h.WorkHourID) && h.Date >= fromDate && h.Date <= toDate
                && (includeMachineHours || h.EquipmentId == 0)).ToList(), null, null));
        app.MapPost("/WorkHours/MarkAsExported", (int[] workHourIds) =>
        {
            data.Exported.UnionWith(workHourIds);
            return Find(data.WorkHours.Where(h => workHourIds.Contains(h.WorkHourID)).ToList(), null, null);
        });
        return app;
    }

    private static ResponseApiModel<T> Find<T>(List<T> records, Func<T, string> number, string wanted) =>
        new() { Items = records.Where(r => wanted == null || number(r) == wanted).ToList() };

    /// <summary>Creates the record (id 0) or replaces the one with the id; a number that another record holds is refused.</summary>
    private static IResult Save<T>(List<T> records, int id, T record, Func<T, string> number, string what)
    {
        var index = records.FindIndex(r => Id(r) == id);
        if (id != 0 && index < 0)
            return Results.NotFound();
        if (records.Any(r => Id(r) != id && number(r) == number(record)))
            return Results.BadRequest(new ErrorApiModel { Code = 400, Error = "Bad Request", Message = $"The {what} {number(record)} is already in use." });
        typeof(T).GetProperty("Id").SetValue(record, id != 0 ? id : records.Select(r => Id(r)).DefaultIfEmpty().Max() + 1);
        if (index < 0) records.Add(record);
        else records[index] = record;
        return Results.Ok(record);
    }

    private static int Id(object record) => (int)record.GetType().GetProperty("Id").GetValue(record);
}
