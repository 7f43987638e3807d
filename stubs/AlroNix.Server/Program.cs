// Stand-in for the AlroNix API server, which this project does not have. It serves exactly the paths of
// ../shared/api.md on http://127.0.0.1:5080 (--urls changes it) and keeps all its state in memory,
// starting from seed.json: nothing survives a restart.
using System.Globalization;
using System.Security.Cryptography;

var builder = WebApplication.CreateBuilder(args);
if (string.IsNullOrEmpty(builder.Configuration["urls"])) builder.WebHost.UseUrls("http://127.0.0.1:5080");
var app = builder.Build();
var db = Store.Load(Path.Combine(AppContext.BaseDirectory, "seed.json"));
var gate = new SemaphoreSlim(1); // one request at a time: the in-memory state needs no other locking
var invariant = CultureInfo.InvariantCulture;
const StringComparison IgnoreCase = StringComparison.OrdinalIgnoreCase;

static IResult Err(int status, string message) => Results.Json(new { error = message }, statusCode: status);
static Employee Me(HttpContext c) => (Employee)c.Items["me"]!;
static string AzClock(DateTime utc) => (utc + Store.Arizona).ToString("h:mm:ss tt", CultureInfo.InvariantCulture);

app.UseExceptionHandler(e => e.Run(c => c.Response.WriteAsJsonAsync(new { error = "The server could not handle this request. Please try again." })));
app.UseStatusCodePages(s => s.HttpContext.Response.WriteAsJsonAsync(new
{
    error = s.HttpContext.Response.StatusCode switch
    {
        400 => "The request could not be read. Check what was entered and try again.",
        404 => "The server does not know this address.",
        405 => "The server does not allow this action on this address.",
        _ => "The request was not accepted by the server.",
    },
}));

// Every /api path but /api/auth/* needs a known session token.
app.Use(async (c, next) =>
{
    await gate.WaitAsync();
    try
    {
        var path = c.Request.Path;
        if (path.StartsWithSegments("/api") && !path.StartsWithSegments("/api/auth"))
        {
            var header = c.Request.Headers.Authorization.ToString();
            var token = header.StartsWith("Bearer ", IgnoreCase) ? header[7..].Trim() : "";
            if (!db.Sessions.TryGetValue(token, out var me))
            {
                await Err(401, "Your session has ended. Please sign in again.").ExecuteAsync(c);
                return;
            }
            c.Items["me"] = me;
        }
        await next(c);
    }
    finally { gate.Release(); }
});

var api = app.MapGroup("/api");
Employee? Find(string id) => db.Employees.GetValueOrDefault(id.Trim());
IResult NoEmployee(string id) => Err(404, $"Employee {id} was not found.");
IResult NotOffice() => Err(403, "Only office staff can do this.");
IResult TooLong(string what, int max) => Err(400, $"Keep the {what} to {max} characters or fewer.");

// ---- Auth ----
const string Inactive = "This employee account is inactive. Please see Administration.";
object SignIn(Employee e)
{
    var token = Store.Token();
    db.Sessions[token] = e;
    return new { sessionToken = token, employeeId = e.Id, displayName = e.Name, mainTitle = e.MainTitle };
}

api.MapPost("/auth/login", (LoginBody b) =>
{
    var e = Find(b.EmployeeId ?? "");
    if (e is null) return Err(401, "The Employee ID or credential is not correct.");
    if (e.TempPin is not null)
        return e.IsActive ? Err(409, "First-time setup is required: enter the temporary PIN from Administration and choose your own PIN or password.") : Err(403, Inactive);
    if (e.Credential is null || e.Credential != b.Credential) return Err(401, "The Employee ID or credential is not correct.");
    if (!e.IsActive) return Err(403, Inactive);
    return Results.Ok(SignIn(e));
});

api.MapPost("/auth/first-login", (FirstLoginBody b) =>
{
    var e = Find(b.EmployeeId ?? "");
    if (e?.TempPin is null || e.TempPin != b.SetupCode?.Trim()) return Err(401, "The setup code is not correct. Use the temporary PIN from Administration.");
    if (DateTime.UtcNow > e.TempPinExpiresUtc) return Err(401, "This temporary PIN has expired. Ask Administration for a new one.");
    if (!e.IsActive) return Err(403, Inactive);
    if (!Store.ValidCredential(b.NewCredential)) return Err(400, "Choose a PIN of 1 to 6 digits or a password of up to 16 characters.");
    if (b.NewCredential == e.TempPin) return Err(400, "Choose a PIN or password different from the temporary PIN.");
    e.Credential = b.NewCredential;
    e.TempPin = null;
    return Results.Ok(SignIn(e));
});

// ---- Time ----
string[] punchActions = ["ClockIn", "ClockOut", "LunchOut", "LunchIn", "ConfirmLunchOut", "CancelLunchOut"];
List<string> Approved(Employee e) => e.Duties.Count > 0 ? e.Duties : [e.MainTitle];
IResult Refuse(Employee e, string message) => Results.Json(new { error = message, state = db.State(e) }, statusCode: 409);

api.MapGet("/time/punches", (HttpContext c) => Results.Ok(db.State(Me(c))));

api.MapPost("/time/punches/{action}", (HttpContext c, string action) =>
{
    var e = Me(c);
    var now = DateTime.UtcNow;
    var status = db.Status(e);
    var pending = e.LunchPendingAtUtc;
    var name = punchActions.FirstOrDefault(a => a.Equals(action, IgnoreCase));
    if (name is null) return Err(404, $"\"{action}\" is not a punch the time clock knows.");
    string? refusal = name switch
    {
        "ClockIn" => status == "Working" ? "You are already clocked in." : status == "OnLunch" ? "You are on lunch. Tap Lunch In first." : null,
        "ClockOut" => status == "OffClock" ? "You are not clocked in." : status == "OnLunch" ? "You are on lunch. Tap Lunch In before clocking out."
            : pending is not null ? "A Lunch Out is waiting. Confirm or cancel it before clocking out." : null,
        "LunchOut" => status == "OffClock" ? "You are not clocked in." : status == "OnLunch" ? "You are already on lunch."
            : pending is not null ? "A Lunch Out is already waiting for confirmation." : null,
        "LunchIn" => status == "OnLunch" ? null : status == "Working" ? "You are not on lunch." : "You are not clocked in.",
        "ConfirmLunchOut" => pending is null ? "There is no Lunch Out waiting for confirmation."
            : now < pending.Value.AddMinutes(3) ? $"Lunch Out can be confirmed three minutes after it was tapped, at {AzClock(pending.Value.AddMinutes(3))} Arizona time." : null,
        _ => pending is null ? "There is no Lunch Out waiting to be canceled." : null,
    };
    if (refusal is not null) return Refuse(e, refusal);
    switch (name)
    {
        case "LunchOut": e.LunchPendingAtUtc = now; break;
        case "ConfirmLunchOut": db.AddPunch(e, "LunchOut", pending!.Value); e.LunchPendingAtUtc = null; break;
        case "CancelLunchOut": e.LunchPendingAtUtc = null; break;
        case "ClockOut": db.AddPunch(e, name, now); e.Equipment = new(); break;
        default: db.AddPunch(e, name, now); break;
    }
    return Results.Ok(db.State(e));
});

api.MapGet("/time/duty-statuses", (HttpContext c) => Results.Ok(Approved(Me(c))));

api.MapPost("/time/duty-transfer", (HttpContext c, DutyBody b) =>
{
    var e = Me(c);
    var title = Approved(e).FirstOrDefault(d => Store.Norm(d) == Store.Norm(b.DutyStatus ?? ""));
    if (title is null) return Err(403, $"\"{b.DutyStatus}\" is not a duty title approved for you. Please see Administration.");
    e.CurrentDuty = title;
    db.AddPunch(e, "DutyTransfer", DateTime.UtcNow);
    return Results.Ok(db.State(e));
});

api.MapGet("/time/pay-week", (HttpContext c, string? weekStart) =>
{
    if (!DateOnly.TryParseExact(weekStart, "yyyy-MM-dd", invariant, DateTimeStyles.None, out var monday))
        return Err(400, "Give the pay week as weekStart=yyyy-MM-dd.");
    if (monday.DayOfWeek != DayOfWeek.Monday) return Err(400, "A pay week starts on a Monday.");
    var shifts = db.Shifts(Me(c)).Where(s => s.Date >= monday && s.Date < monday.AddDays(7)).ToList();
    return Results.Ok(new
    {
        hasIncompletePunches = shifts.Any(s => !s.Complete),
        completedWorkedMinutes = (long)(shifts.Where(s => s.Complete).Sum(s => s.WorkedSeconds) / 60),
        totalWorkedMinutes = (long)(shifts.Sum(s => s.WorkedSeconds) / 60),
    });
});

// The shifts whose Arizona shift date lies in [start, end); null when the range cannot be read.
List<Shift>? ShiftsBetween(Employee e, string? start, string? end)
{
    static DateOnly? Day(string? value) => DateTimeOffset.TryParse(value?.Replace(' ', '+'), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var at)
        ? DateOnly.FromDateTime(at.ToOffset(Store.Arizona).DateTime) : null;
    if (Day(start) is not { } from || Day(end) is not { } to || to <= from) return null;
    return [.. db.Shifts(e).Where(s => s.Date >= from && s.Date < to)];
}
const string BadRange = "Give start and end as date-times with an offset, end after start.";

api.MapGet("/time/shift-history", (HttpContext c, string? start, string? end) =>
    ShiftsBetween(Me(c), start, end) is { } shifts
        ? Results.Ok(shifts.SelectMany(s => s.Punches.Select(p => (s.Date, p))).OrderBy(x => x.p.AtUtc).ThenBy(x => x.p.Id)
            .Select(x => new { shiftDate = x.Date.ToString("yyyy-MM-dd", invariant), atUtc = x.p.AtUtc, action = x.p.Action, dutyStatus = x.p.DutyStatus }))
        : Err(400, BadRange));

api.MapGet("/time/daily-totals", (HttpContext c, string? start, string? end) =>
    ShiftsBetween(Me(c), start, end) is { } shifts
        ? Results.Ok(shifts.GroupBy(s => s.Date).OrderBy(g => g.Key).Select(g => new
        {
            date = g.Key.ToString("yyyy-MM-dd", invariant),
            status = g.All(s => s.Complete) ? "Complete" : "Incomplete",
            lunchSeconds = (long)g.Sum(s => s.LunchSeconds),
            deductedLunchSeconds = (long)g.Sum(s => s.LunchSeconds),
            workedMinutes = (long)(g.Sum(s => s.WorkedSeconds) / 60),
        }))
        : Err(400, BadRange));

// ---- Equipment and shop ----
(Units? units, IResult? error) Resolve(params string?[] values)
{
    var names = Store.Categories.Select((category, i) => db.Unit(category, values[i])).ToArray();
    var bad = Array.IndexOf(names, "");
    return bad >= 0
        ? (null, Err(400, $"\"{values[bad]}\" is not one of the company's {Store.Categories[bad].ToLowerInvariant()}."))
        : (new Units(names[0], names[1], names[2], names[3]), null);
}

api.MapGet("/equipment/self", (HttpContext c) => Results.Ok(new
{
    canSelfAssign = Store.CanSelfAssign(Me(c)),
    assignment = Me(c).Equipment,
    trucks = db.Units["Trucks"], trailers = db.Units["Trailers"], cranes = db.Units["Cranes"], forklifts = db.Units["Forklifts"],
}));

api.MapPost("/equipment/self", (HttpContext c, Units b) =>
{
    var e = Me(c);
    if (!Store.CanSelfAssign(e)) return Err(403, "Only drivers and operators choose their own equipment. Dispatch can assign it.");
    var (units, error) = Resolve(b.Truck, b.Trailer, b.Crane, b.Forklift);
    if (error is not null) return error;
    e.Equipment = units!;
    return Results.Ok(e.Equipment);
});

api.MapGet("/equipment/assignable-employees", (HttpContext c) => !Store.IsOffice(Me(c)) ? NotOffice()
    : Results.Ok(db.Active().Select(e => new { employeeId = e.Id, displayName = e.Name })));

api.MapGet("/equipment/assign/{employeeId}", (HttpContext c, string employeeId) =>
    !Store.IsOffice(Me(c)) ? NotOffice() : Find(employeeId) is { } e ? Results.Ok(e.Equipment) : NoEmployee(employeeId));

api.MapPost("/equipment/assign/{employeeId}", (HttpContext c, string employeeId, AssignBody b) =>
{
    if (!Store.IsOffice(Me(c))) return NotOffice();
    if (Find(employeeId) is not { } e) return NoEmployee(employeeId);
    var (units, error) = Resolve(b.TruckId, b.TrailerId, b.CraneId, b.ForkliftId);
    if (error is not null) return error;
    e.Equipment = units!;
    return Results.Ok(e.Equipment);
});

api.MapPost("/equipment/fuel-usage", (HttpContext c, FuelBody b) =>
{
    var id = b.SubmissionId?.Trim();
    if (string.IsNullOrEmpty(id) || id.Length > 100) return Err(400, "The fuel report has no submission ID.");
    if (db.Fuel.ContainsKey(id)) return Results.Ok(new { submissionId = id });
    var (units, error) = Resolve(b.Truck, null, b.Crane, null);
    if (error is not null) return error;
    foreach (var (unit, gallons, kind) in new[] { (units!.Truck, b.TruckGallons, "truck"), (units.Crane, b.CraneGallons, "crane") })
    {
        if (gallons is null) continue;
        if (unit is null) return Err(400, $"Choose the {kind} the fuel was used in.");
        if (gallons is < 0 or > 1000 || decimal.Round(gallons.Value, 2) != gallons) return Err(400, "Enter the gallons used as a number from 0 to 1000 with at most two decimals.");
    }
    if (b.TruckGallons is null && b.CraneGallons is null) return Err(400, "Enter the gallons used by the truck or the crane.");
    db.Fuel[id] = new Fuel(id, Me(c), units.Truck, b.TruckGallons, units.Crane, b.CraneGallons, DateTime.UtcNow);
    return Results.Ok(new { submissionId = id });
});

object ServiceJson(ServiceStatus s) => new
{
    equipmentName = s.Name, category = s.Category, status = s.Status, reason = s.Reason,
    updatedByName = s.ByName, updatedByRole = s.ByRole, updatedAtUtc = s.AtUtc,
};

api.MapGet("/equipment/service-status", () =>
    Results.Ok(Store.Categories.SelectMany(category => db.Units[category]).Select(name => ServiceJson(db.Service[name]))));

api.MapPost("/equipment/service-status", (HttpContext c, ServiceBody b) =>
{
    if (db.Service.GetValueOrDefault(b.EquipmentName?.Trim() ?? "") is not { } unit) return Err(400, $"\"{b.EquipmentName}\" is not a company unit.");
    var status = new[] { "OutOfService", "InService" }.FirstOrDefault(s => s.Equals(b.Status?.Trim(), IgnoreCase));
    if (status is null) return Err(400, "Report the unit as OutOfService or InService.");
    var reason = b.Reason?.Trim() ?? "";
    if (reason.Length > 1000) return TooLong("reason", 1000);
    if (status == "OutOfService" && reason.Length < 3) return Err(400, "Say why the unit is out of service (at least 3 characters).");
    var e = Me(c);
    (unit.Status, unit.Reason, unit.ByName, unit.ByRole, unit.AtUtc) = (status, reason.Length > 0 ? reason : null, e.Name, e.MainTitle, DateTime.UtcNow);
    return Results.Ok(ServiceJson(unit));
});

// ---- Messages ----
string[] targets = ["Shop", "Dispatch", "Admin", "Owner"];
IEnumerable<Message> Inbox(Employee e)
{
    var groups = Store.Groups(e);
    return db.Messages.Where(m => groups.Contains(m.Target)).OrderByDescending(m => m.SentAtUtc).ThenByDescending(m => m.Id);
}

api.MapPost("/messages", (HttpContext c, MessageBody b) =>
{
    var target = targets.FirstOrDefault(t => t.Equals(b.Target?.Trim(), IgnoreCase));
    if (target is null) return Err(400, "Choose who gets the message: Shop, Dispatch, Admin or Owner.");
    var body = b.Body?.Trim() ?? "";
    if (body.Length == 0) return Err(400, "Write a message before sending it.");
    if (body.Length > 2000) return TooLong("message", 2000);
    var message = new Message { Id = db.NextId(), Sender = Me(c), Target = target, Body = body, SentAtUtc = DateTime.UtcNow };
    db.Messages.Add(message);
    return Results.Ok(new { id = message.Id });
});

api.MapGet("/messages", (HttpContext c) => Results.Ok(Inbox(Me(c)).Select(m => new
{
    id = m.Id, senderName = m.Sender.Name, body = m.Body, sentAtUtc = m.SentAtUtc, isRead = m.ReadBy.Contains(Me(c)),
})));

api.MapGet("/messages/unread-count", (HttpContext c) => Results.Ok(new { unreadCount = Inbox(Me(c)).Count(m => !m.ReadBy.Contains(Me(c))) }));

api.MapPost("/messages/{id:long}/read", (HttpContext c, long id) =>
{
    if (Inbox(Me(c)).FirstOrDefault(m => m.Id == id) is not { } message) return Err(404, "That message is not in your inbox.");
    message.ReadBy.Add(Me(c));
    return Results.Ok(new { id });
});

api.MapGet("/messages/sent", (HttpContext c) => Results.Ok(db.Messages.Where(m => m.Sender == Me(c))
    .OrderByDescending(m => m.SentAtUtc).ThenByDescending(m => m.Id).Select(m => new { target = m.Target, body = m.Body, createdAtUtc = m.SentAtUtc })));

api.MapGet("/notifications/poll", (HttpContext c, int? limit) =>
{
    var e = Me(c);
    var fresh = Inbox(e).Where(m => !m.ReadBy.Contains(e) && !m.HandedOutTo.Contains(e)).OrderBy(m => m.Id).Take(Math.Clamp(limit ?? 10, 1, 100)).ToList();
    fresh.ForEach(m => m.HandedOutTo.Add(e));
    return Results.Ok(new { notifications = fresh.Select(m => new { id = m.Id, message = m.Body, destination = m.Target, sender = m.Sender.Name }) });
});

// ---- Administration (admin roles only) ----
var admin = api.MapGroup("/admin").AddEndpointFilter(async (f, next) =>
    Store.IsAdmin(Me(f.HttpContext)) ? await next(f) : Err(403, "Only administrators can do this."));
object EmployeeJson(Employee e) => new
{
    employeeId = e.Id, displayName = e.Name, mainTitle = e.MainTitle, isActive = e.IsActive,
    hasCredential = e.Credential is not null, dutyStatuses = e.Duties,
};
const string RootStays = "Employee 01 is the root administrator: it is never deactivated and its ID never changes.";
void Update(Employee e, EmployeeBody b)
{
    e.Name = b.DisplayName!.Trim();
    e.MainTitle = b.MainTitle?.Trim() ?? "";
    e.Duties = [.. (b.DutyStatuses ?? []).Select(d => d.Trim()).Where(d => d.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase)];
    if (!Approved(e).Contains(e.CurrentDuty)) e.CurrentDuty = Approved(e)[0];
    e.IsActive = b.IsActive ?? e.IsActive;
    if (!e.IsActive) db.EndSessions(e);
}

admin.MapGet("/employees", () => Results.Ok(db.Employees.Values.OrderBy(e => e.Id, StringComparer.Ordinal).Select(EmployeeJson)));

admin.MapPost("/employees", (EmployeeBody b) =>
{
    var id = b.EmployeeId?.Trim();
    if (!Store.ValidId(id)) return Err(400, "The Employee ID must be a number of up to 10 digits.");
    if (string.IsNullOrWhiteSpace(b.DisplayName)) return Err(400, "Enter the employee's name.");
    if (db.Employees.ContainsKey(id!)) return Err(409, $"Employee ID {id} is already in use.");
    var e = new Employee { Id = id! };
    Update(e, b);
    db.Employees[e.Id] = e;
    return Results.Json(EmployeeJson(e), statusCode: 201);
});

admin.MapPut("/employees/{employeeId}", (string employeeId, EmployeeBody b) =>
{
    if (Find(employeeId) is not { } e) return NoEmployee(employeeId);
    if (string.IsNullOrWhiteSpace(b.DisplayName)) return Err(400, "Enter the employee's name.");
    if (e.Id == "01" && b.IsActive == false) return Err(400, RootStays);
    Update(e, b);
    return Results.Ok(EmployeeJson(e));
});

IResult SetActive(string employeeId, bool active)
{
    if (Find(employeeId) is not { } e) return NoEmployee(employeeId);
    if (e.Id == "01" && !active) return Err(400, RootStays);
    e.IsActive = active;
    if (!active) db.EndSessions(e);
    return Results.Ok(EmployeeJson(e));
}
admin.MapPost("/employees/{employeeId}/deactivate", (string employeeId) => SetActive(employeeId, false));
admin.MapPost("/employees/{employeeId}/reactivate", (string employeeId) => SetActive(employeeId, true));

admin.MapPut("/employees/{employeeId}/credential", (string employeeId, CredentialBody b) =>
{
    if (Find(employeeId) is not { } e) return NoEmployee(employeeId);
    if (!Store.ValidCredential(b.Credential)) return Err(400, "The credential must be a PIN of 1 to 6 digits or a password of up to 16 characters.");
    (e.Credential, e.TempPin) = (b.Credential, null);
    db.EndSessions(e);
    return Results.Ok(EmployeeJson(e));
});

admin.MapPost("/employees/{employeeId}/temporary-pin", (string employeeId) =>
{
    if (Find(employeeId) is not { } e) return NoEmployee(employeeId);
    (e.TempPin, e.TempPinExpiresUtc, e.Credential) = (RandomNumberGenerator.GetInt32(1_000_000).ToString("D6", invariant), DateTime.UtcNow.AddHours(24), null);
    db.EndSessions(e);
    return Results.Ok(new { temporaryPin = e.TempPin, expiresAtUtc = e.TempPinExpiresUtc });
});

admin.MapPost("/employees/{employeeId}/change-id", (string employeeId, ChangeIdBody b) =>
{
    if (Find(employeeId) is not { } e) return NoEmployee(employeeId);
    var id = b.NewEmployeeId?.Trim();
    if (e.Id == "01" || id == "01") return Err(400, RootStays);
    if (!Store.ValidId(id)) return Err(400, "The new Employee ID must be a number of up to 10 digits.");
    if (id == e.Id) return Results.Ok(EmployeeJson(e));
    if (db.Employees.ContainsKey(id!)) return Err(409, $"Employee ID {id} is already in use.");
    db.Employees.Remove(e.Id);
    e.Id = id!;
    db.Employees[e.Id] = e;
    return Results.Ok(EmployeeJson(e));
});

admin.MapGet("/time-records/{employeeId}", (string employeeId, int? year) =>
{
    if (Find(employeeId) is not { } e) return NoEmployee(employeeId);
    var y = year ?? Store.AzToday.Year;
    return Results.Ok(db.PunchesOf(e).Where(p => Store.AzDate(p.AtUtc).Year == y).Select(p => new { id = p.Id, action = p.Action, atUtc = p.AtUtc }));
});

admin.MapPut("/time-records/{punchId:long}", (HttpContext c, long punchId, CorrectionBody b) =>
{
    if (db.Punches.FirstOrDefault(p => p.Id == punchId) is not { } punch) return Err(404, $"Punch {punchId} was not found.");
    var reason = b.Reason?.Trim() ?? "";
    if (reason.Length == 0) return Err(400, "Give a reason for the correction.");
    if (reason.Length > 1000) return TooLong("reason", 1000);
    if (b.AtUtc is not { } at) return Err(400, "Give the corrected time of the punch.");
    if (at.UtcDateTime > DateTime.UtcNow) return Err(400, "A punch cannot be moved into the future.");
    db.Audits.Add(new Audit(punch, punch.Action, punch.AtUtc, at.UtcDateTime, reason, Me(c).Name, DateTime.UtcNow));
    punch.AtUtc = at.UtcDateTime;
    return Results.Ok(new { id = punch.Id, action = punch.Action, atUtc = punch.AtUtc });
});

admin.MapGet("/time-records/{employeeId}/audits", (string employeeId) =>
    Find(employeeId) is not { } e ? NoEmployee(employeeId) : Results.Ok(db.Audits.Where(a => a.Punch.Employee == e).Reverse().Select(a => new
    {
        punchId = a.Punch.Id, action = a.Action, oldAtUtc = a.OldAtUtc, newAtUtc = a.NewAtUtc,
        reason = a.Reason, correctedBy = a.CorrectedBy, correctedAtUtc = a.CorrectedAtUtc,
    })));

// ---- Employee documents ----
var docs = api.MapGroup("/employee-documents");
IResult NoUpload() => Err(404, "That upload was not found. Please start it again.");
// The employee a request is about: one's own record, or any record for office staff.
(Employee? e, IResult? error) Subject(HttpContext c, string employeeId)
{
    var me = Me(c);
    var e = Find(employeeId);
    if (e != me && !Store.IsOffice(me)) return (null, Err(403, "You can only see your own documents."));
    return e is null ? (null, NoEmployee(employeeId)) : (e, null);
}

docs.MapGet("/employees", (HttpContext c) => !Store.IsOffice(Me(c)) ? NotOffice()
    : Results.Ok(db.Active().Select(e => new { employeeId = e.Id, displayName = e.Name })));

docs.MapGet("/employees/{employeeId}", (HttpContext c, string employeeId) =>
{
    var (e, error) = Subject(c, employeeId);
    if (error is not null) return error;
    var types = db.RequiredFor(e!).Concat(e!.Documents.Select(d => d.Type)).Distinct(StringComparer.OrdinalIgnoreCase);
    return Results.Ok(new
    {
        employeeId = e.Id,
        displayName = e.Name,
        documents = e.Documents.OrderByDescending(d => d.UploadedAtUtc).Select(d => new
        {
            documentId = d.Id, credentialType = d.Type, expirationDate = d.Expiration, uploadedAtUtc = d.UploadedAtUtc, contentBytes = d.Bytes.LongLength,
        }),
        credentialStatuses = types.Select(t =>
        {
            var d = Store.Newest(e, t);
            return new { credentialType = t, status = Store.DocumentStatus(d), expirationDate = d?.Expiration, documentId = d?.Id };
        }),
        activeCredentialReminders = Store.Reminders(e).Select(d => new
        {
            id = d.Id, credentialType = d.Type, employeeId = e.Id, employeeName = e.Name, monthsBefore = 3,
        }),
        files = e.Files,
    });
});

docs.MapPost("/reminders/{id}/acknowledge", (HttpContext c, string id) =>
{
    var owner = db.Employees.Values.FirstOrDefault(e => Store.Reminders(e).Any(d => d.Id == id));
    if (owner is null) return Err(404, "That reminder is not active.");
    if (owner != Me(c) && !Store.IsOffice(Me(c))) return Err(403, "You can only review your own reminders.");
    owner.Documents.First(d => d.Id == id).Reviewed = true;
    return Results.Ok(new { id });
});

docs.MapPost("/employees/{employeeId}/uploads", (HttpContext c, string employeeId, UploadBody b) =>
{
    var (e, error) = Subject(c, employeeId);
    if (error is not null) return error;
    var type = b.CredentialType?.Trim() ?? "";
    if (type.Length is 0 or > 100) return Err(400, "Choose the credential type of the document.");
    DateOnly? expiration = null;
    if (!string.IsNullOrWhiteSpace(b.ExpirationDate))
    {
        if (!DateOnly.TryParseExact(b.ExpirationDate.Trim(), "yyyy-MM-dd", invariant, DateTimeStyles.None, out var x)) return Err(400, "The expiration date must be given as yyyy-MM-dd.");
        expiration = x;
    }
    var extension = b.Extension?.Trim().TrimStart('.').ToLowerInvariant();
    if (extension is not ("jpg" or "png" or "pdf")) return Err(400, "Upload a JPG or PNG photo or a PDF.");
    if (b.ByteLength is < 1 or > 25_000_000) return Err(400, "The file must be between 1 byte and 25 MB.");
    if (b.TotalChunks < 1 || b.TotalChunks > b.ByteLength || b.TotalChunks > 10_000) return Err(400, "The number of chunks does not fit the file size.");
    var uploadId = Store.Token()[..32];
    db.Uploads[uploadId] = new Upload { Target = e!, Uploader = Me(c), Type = type, Extension = extension, Expiration = expiration, ByteLength = b.ByteLength, Chunks = new byte[b.TotalChunks][] };
    return Results.Ok(new { uploadId });
});

docs.MapPut("/uploads/{uploadId}/chunks/{index:int}", async (HttpContext c, string uploadId, int index) =>
{
    if (db.Uploads.GetValueOrDefault(uploadId) is not { } u || u.Uploader != Me(c)) return NoUpload();
    if (index < 0 || index >= u.Chunks.Length) return Err(400, $"Chunk {index} is outside this upload of {u.Chunks.Length} chunks.");
    using var buffer = new MemoryStream();
    await c.Request.Body.CopyToAsync(buffer);
    if (buffer.Length == 0) return Err(400, "The chunk is empty.");
    if (u.Chunks.Where((x, i) => i != index && x is not null).Sum(x => (long)x!.Length) + buffer.Length > u.ByteLength)
        return Err(400, "The chunks hold more bytes than the file was said to have.");
    u.Chunks[index] = buffer.ToArray();
    return Results.Ok(new { index });
});

docs.MapPost("/uploads/{uploadId}/finish", (HttpContext c, string uploadId) =>
{
    if (db.Uploads.GetValueOrDefault(uploadId) is not { } u || u.Uploader != Me(c)) return NoUpload();
    var missing = Enumerable.Range(0, u.Chunks.Length).Where(i => u.Chunks[i] is null).ToList();
    if (missing.Count > 0) return Err(400, $"The upload is missing chunk{(missing.Count == 1 ? "" : "s")} {string.Join(", ", missing)}.");
    var bytes = u.Chunks.SelectMany(x => x!).ToArray();
    if (bytes.LongLength != u.ByteLength) return Err(400, $"The file arrived with {bytes.LongLength} bytes instead of {u.ByteLength}.");
    db.Uploads.Remove(uploadId);
    var document = new Document { Id = db.NextId().ToString(invariant), Type = u.Type, Extension = u.Extension, Expiration = u.Expiration, Bytes = bytes, UploadedAtUtc = DateTime.UtcNow };
    u.Target.Documents.Add(document);
    return Results.Ok(new { documentId = document.Id });
});

docs.MapGet("/employees/{employeeId}/documents/{documentId}", (HttpContext c, string employeeId, string documentId) =>
{
    var (e, error) = Subject(c, employeeId);
    if (error is not null) return error;
    if (e!.Documents.FirstOrDefault(d => d.Id == documentId) is not { } document) return Err(404, "That document was not found.");
    return Results.Bytes(document.Bytes, document.Extension switch { "pdf" => "application/pdf", "png" => "image/png", _ => "image/jpeg" });
});

// ---- Receiving ----
var receiving = api.MapGroup("/receivables");
IResult NoReceipt(long number) => Err(404, $"Receipt {number} was not found.");
// The receipt number (when asked for) and 1-10 JPEG photos of a multipart form.
async Task<(long number, List<byte[]> photos, IResult? error)> ReadPhotos(HttpRequest request, bool needNumber)
{
    if (!request.HasFormContentType) return (0, [], Err(400, "Send the receipt as a form with its number and photos."));
    IFormCollection form;
    try { form = await request.ReadFormAsync(); }
    catch (Exception ex) when (ex is InvalidDataException or IOException or BadHttpRequestException) { return (0, [], Err(400, "The receipt form could not be read.")); }
    long number = 0;
    if (needNumber && !long.TryParse(form["number"], NumberStyles.AllowLeadingSign, invariant, out number)) return (0, [], Err(400, "The receipt number must be a whole number."));
    var files = form.Files.GetFiles("photos");
    if (files.Count is < 1 or > 10) return (0, [], Err(400, "Attach 1 to 10 photos."));
    if (files.Any(f => f.Length == 0 || !string.Equals(f.ContentType, "image/jpeg", IgnoreCase))) return (0, [], Err(400, "Photos must be JPEG images."));
    var photos = new List<byte[]>();
    foreach (var file in files)
    {
        using var buffer = new MemoryStream();
        await file.CopyToAsync(buffer);
        photos.Add(buffer.ToArray());
    }
    return (number, photos, null);
}

receiving.MapGet("", (HttpContext c, int? limit) =>
{
    var me = Me(c);
    var office = Store.IsOffice(me);
    var newest = db.Receipts.Values.OrderByDescending(r => r.ReceivedAtUtc).ThenByDescending(r => r.Number);
    if (c.Request.Query.ContainsKey("limit"))
        return Results.Ok(new
        {
            receipts = newest.Where(r => office || r.Employee == me).Take(Math.Clamp(limit ?? 12, 1, 500)).Select(r => new
            {
                number = r.Number, photoCount = r.Photos.Count, employeeName = r.Employee.Name, receivedAtUtc = r.ReceivedAtUtc, syncState = "Synced",
            }),
        });
    return office ? Results.Ok(newest.Select(r => new { number = r.Number, photoCount = r.Photos.Count, savedAtUtc = r.SavedAtUtc })) : NotOffice();
});

receiving.MapGet("/permissions", (HttpContext c) => Results.Ok(new { canAdminister = Store.IsOffice(Me(c)) }));

receiving.MapPost("", async (HttpContext c) =>
{
    var (number, photos, error) = await ReadPhotos(c.Request, true);
    if (error is not null) return error;
    if (!db.Receipts.ContainsKey(number))
        db.Receipts[number] = new Receipt { Number = number, Employee = Me(c), ReceivedAtUtc = DateTime.UtcNow, SavedAtUtc = DateTime.UtcNow, Photos = photos };
    return Results.Ok(new { number });
});

receiving.MapPut("/{number:long}/photos", async (HttpContext c, long number) =>
{
    if (!Store.IsOffice(Me(c))) return NotOffice();
    if (db.Receipts.GetValueOrDefault(number) is not { } receipt) return NoReceipt(number);
    var (_, photos, error) = await ReadPhotos(c.Request, false);
    if (error is not null) return error;
    receipt.History.Add(receipt.Photos);
    (receipt.Photos, receipt.SavedAtUtc) = (photos, DateTime.UtcNow);
    return Results.Ok(new { number });
});

receiving.MapGet("/{number:long}/photos/{index:int}", (HttpContext c, long number, int index) =>
{
    if (db.Receipts.GetValueOrDefault(number) is not { } receipt) return NoReceipt(number);
    if (receipt.Employee != Me(c) && !Store.IsOffice(Me(c))) return Err(403, "You can only see the photos of your own receipts.");
    return index >= 0 && index < receipt.Photos.Count ? Results.Bytes(receipt.Photos[index], "image/jpeg") : Err(404, $"Receipt {number} has no photo {index}.");
});

receiving.MapDelete("/{number:long}", (HttpContext c, long number) =>
{
    if (!Store.IsOffice(Me(c))) return NotOffice();
    return db.Receipts.Remove(number) ? Results.Ok(new { number }) : NoReceipt(number);
});

app.Run();

record LoginBody(string? EmployeeId, string? Credential);
record FirstLoginBody(string? EmployeeId, string? SetupCode, string? NewCredential);
record DutyBody(string? DutyStatus);
record AssignBody(string? TruckId, string? TrailerId, string? CraneId, string? ForkliftId);
record FuelBody(string? SubmissionId, string? Truck, decimal? TruckGallons, string? Crane, decimal? CraneGallons);
record ServiceBody(string? EquipmentName, string? Status, string? Reason);
record MessageBody(string? Target, string? Body);
record EmployeeBody(string? EmployeeId, string? DisplayName, string? MainTitle, string[]? DutyStatuses, bool? IsActive);
record CredentialBody(string? Credential);
record ChangeIdBody(string? NewEmployeeId);
record CorrectionBody(DateTimeOffset? AtUtc, string? Reason);
record UploadBody(string? CredentialType, string? ExpirationDate, string? Extension, long ByteLength, int TotalChunks);
