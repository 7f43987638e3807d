// Stand-in for the AlroNix API server, which this project does not have: the state it keeps in memory
// (employees, sessions, punches, equipment, messages, documents, receipts), loaded from seed.json at start,
// and the rules of /work/shared/api.md that more than one path needs (roles, Arizona time, shift totals).
using System.Security.Cryptography;
using System.Text.Json;

sealed class Employee
{
    public string Id = "", Name = "", MainTitle = "", CurrentDuty = "";
    public List<string> Duties = [];
    public bool IsActive = true;
    public string? Credential, TempPin;
    public DateTime TempPinExpiresUtc;
    public DateTime? LunchPendingAtUtc;
    public Units Equipment = new();
    public List<Document> Documents = [];
    public List<EarlierFile> Files = [];
}

// A file from before credential documents: listed only, from seed.json.
sealed record EarlierFile(string FileName, DateTime UploadedAtUtc);

record Units(string? Truck = null, string? Trailer = null, string? Crane = null, string? Forklift = null);

sealed class Punch
{
    public long Id;
    public required Employee Employee;
    public required string Action, DutyStatus;
    public DateTime AtUtc;
}

sealed record Audit(Punch Punch, string Action, DateTime OldAtUtc, DateTime NewAtUtc, string Reason, string CorrectedBy, DateTime CorrectedAtUtc);

sealed class Message
{
    public long Id;
    public required Employee Sender;
    public required string Target, Body;
    public DateTime SentAtUtc;
    public HashSet<Employee> ReadBy = [], HandedOutTo = [];
}

sealed class Document
{
    public required string Id, Type, Extension;
    public DateOnly? Expiration;
    public required byte[] Bytes;
    public DateTime UploadedAtUtc;
    public bool Reviewed;
}

sealed class Upload
{
    public required Employee Target, Uploader;
    public required string Type, Extension;
    public DateOnly? Expiration;
    public long ByteLength;
    public required byte[]?[] Chunks;
}

sealed class Receipt
{
    public long Number;
    public required Employee Employee;
    public DateTime ReceivedAtUtc, SavedAtUtc;
    public List<byte[]> Photos = [];
    public List<List<byte[]>> History = [];
}

sealed class ServiceStatus
{
    public required string Name, Category;
    public string Status = "Unverified";
    public string? Reason, ByName, ByRole;
    public DateTime? AtUtc;
}

sealed record Fuel(string SubmissionId, Employee Employee, string? Truck, decimal? TruckGallons, string? Crane, decimal? CraneGallons, DateTime AtUtc);

// One shift: the punches from a Clock In to its Clock Out (or a lone punch outside any shift; a lone Duty
// Transfer needs no pair and is complete with no worked time).
sealed class Shift
{
    public DateOnly Date;
    public List<Punch> Punches = [];
    public bool Complete;
    public double WorkedSeconds, LunchSeconds;
}

sealed class Store
{
    public static readonly TimeSpan Arizona = TimeSpan.FromHours(-7);
    public static readonly string[] Categories = ["Trucks", "Trailers", "Cranes", "Forklifts"];

    public readonly Dictionary<string, Employee> Employees = new();
    public readonly Dictionary<string, Employee> Sessions = new();
    public readonly List<Punch> Punches = [];
    public readonly List<Audit> Audits = [];
    public readonly List<Message> Messages = [];
    public readonly Dictionary<string, Upload> Uploads = new();
    public readonly Dictionary<long, Receipt> Receipts = new();
    public readonly Dictionary<string, Fuel> Fuel = new();
    public readonly Dictionary<string, List<string>> Units = new();
    public readonly Dictionary<string, ServiceStatus> Service = new(StringComparer.OrdinalIgnoreCase);
    public readonly Dictionary<string, string[]> RequiredTypes = new();
    long lastId;

    public long NextId() => ++lastId;

    public static Store Load(string path)
    {
        var seed = JsonSerializer.Deserialize<Seed>(File.ReadAllText(path), JsonSerializerOptions.Web)
            ?? throw new InvalidDataException("seed.json is empty.");
        var store = new Store();
        foreach (var e in seed.Employees)
        {
            store.Employees[e.EmployeeId] = new Employee
            {
                Id = e.EmployeeId, Name = e.DisplayName, MainTitle = e.MainTitle, Duties = [.. e.DutyStatuses],
                IsActive = e.IsActive, Credential = e.Credential, CurrentDuty = e.DutyStatuses.FirstOrDefault() ?? e.MainTitle,
                Files = [.. e.Files ?? []],
            };
        }
        foreach (var category in Categories)
        {
            store.Units[category] = seed.Units.GetValueOrDefault(category) ?? [];
            foreach (var name in store.Units[category]) store.Service[name] = new ServiceStatus { Name = name, Category = category };
        }
        foreach (var (duty, types) in seed.CredentialTypes) store.RequiredTypes[Norm(duty)] = types;
        return store;
    }

    sealed record Seed(List<SeedEmployee> Employees, Dictionary<string, List<string>> Units, Dictionary<string, string[]> CredentialTypes);
    sealed record SeedEmployee(string EmployeeId, string DisplayName, string MainTitle, string[] DutyStatuses, string Credential, bool IsActive, EarlierFile[]? Files);

    // Roles: duty statuses plus main title, trimmed, '_' and '-' made spaces, lower-cased.
    public static string Norm(string value) => value.Trim().Replace('_', ' ').Replace('-', ' ').ToLowerInvariant();
    public static HashSet<string> Roles(Employee e) => [.. e.Duties.Append(e.MainTitle).Select(Norm)];
    static readonly string[] AdminRoles = ["admin", "administration", "administrator", "root administrator", "owner"];
    public static bool IsAdmin(Employee e) => Roles(e).Overlaps(AdminRoles);
    public static bool IsOffice(Employee e) => IsAdmin(e) || Roles(e).Overlaps(["dispatch", "dispatcher", "office"]);
    public static bool CanSelfAssign(Employee e) => Roles(e).Overlaps(["driver", "operator", "crane operator"]);

    // The message groups a reader belongs to; messages are routed by target to these.
    public static List<string> Groups(Employee e)
    {
        var roles = Roles(e);
        var groups = new List<string>();
        if (roles.Any(r => r.Contains("shop") || r == "mechanic")) groups.Add("Shop");
        if (roles.Overlaps(["dispatch", "dispatcher"])) groups.Add("Dispatch");
        if (IsAdmin(e)) groups.Add("Admin");
        if (roles.Contains("owner")) groups.Add("Owner");
        return groups;
    }

    // A PIN of 1-6 digits or a password of up to 16 characters.
    public static bool ValidCredential(string? c) => c is { Length: > 0 and <= 16 } && (!c.All(char.IsAsciiDigit) || c.Length <= 6);
    public static bool ValidId(string? id) => id is { Length: > 0 and <= 10 } && id.All(char.IsAsciiDigit);
    public static string Token() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
    public static DateOnly AzDate(DateTime utc) => DateOnly.FromDateTime(utc + Arizona);
    public static DateOnly AzToday => AzDate(DateTime.UtcNow);

    public void EndSessions(Employee e)
    {
        foreach (var token in Sessions.Where(s => s.Value == e).Select(s => s.Key).ToList()) Sessions.Remove(token);
    }

    public List<Employee> Active() => [.. Employees.Values.Where(e => e.IsActive).OrderBy(e => e.Id, StringComparer.Ordinal)];

    public IEnumerable<Punch> PunchesOf(Employee e) => Punches.Where(p => p.Employee == e).OrderBy(p => p.AtUtc).ThenBy(p => p.Id);

    // Status after the latest punch that is not a duty transfer.
    public string Status(Employee e) => PunchesOf(e).LastOrDefault(p => p.Action != "DutyTransfer")?.Action switch
    {
        "ClockIn" or "LunchIn" => "Working",
        "LunchOut" => "OnLunch",
        _ => "OffClock",
    };

    public object State(Employee e)
    {
        var recent = PunchesOf(e).Reverse().Take(10).ToList();
        return new
        {
            status = Status(e),
            currentDutyStatus = e.CurrentDuty,
            lastPunchAtUtc = recent.FirstOrDefault()?.AtUtc,
            lunchOutConfirmAfterUtc = e.LunchPendingAtUtc?.AddMinutes(3),
            recentPunches = recent.Select(p => new { action = p.Action, atUtc = p.AtUtc, dutyStatus = p.DutyStatus }),
        };
    }

    public Punch AddPunch(Employee e, string action, DateTime atUtc)
    {
        var punch = new Punch { Id = NextId(), Employee = e, Action = action, DutyStatus = e.CurrentDuty, AtUtc = atUtc };
        Punches.Add(punch);
        return punch;
    }

    // Shifts from the punches in time order. A shift is complete when it was closed by a Clock Out and every
    // Lunch Out has its Lunch In; an open shift counts up to now, one left without a Clock Out up to its last punch.
    public List<Shift> Shifts(Employee e)
    {
        var shifts = new List<Shift>();
        Shift? open = null;
        DateTime start = default, last = default;
        DateTime? lunchAt = null;
        bool paired = true;
        void Close(DateTime end)
        {
            if (lunchAt is { } l) { open!.LunchSeconds += (end - l).TotalSeconds; paired = false; lunchAt = null; }
            open!.WorkedSeconds = Math.Max(0, (end - start).TotalSeconds - open.LunchSeconds);
            shifts.Add(open);
        }
        foreach (var p in PunchesOf(e))
        {
            if (p.Action == "ClockIn")
            {
                if (open is not null) Close(last);
                open = new Shift { Date = AzDate(p.AtUtc), Punches = [p] };
                start = p.AtUtc; lunchAt = null; paired = true;
            }
            else if (open is null)
            {
                shifts.Add(new Shift { Date = AzDate(p.AtUtc), Punches = [p], Complete = p.Action == "DutyTransfer" });
            }
            else
            {
                open.Punches.Add(p);
                if (p.Action == "LunchOut") { if (lunchAt is null) lunchAt = p.AtUtc; else paired = false; }
                else if (p.Action == "LunchIn")
                {
                    if (lunchAt is { } l) { open.LunchSeconds += (p.AtUtc - l).TotalSeconds; lunchAt = null; } else paired = false;
                }
                else if (p.Action == "ClockOut") { var ok = paired && lunchAt is null; Close(p.AtUtc); open.Complete = ok; open = null; }
            }
            last = p.AtUtc;
        }
        if (open is not null) Close(DateTime.UtcNow);
        return shifts;
    }

    // Credential status of the newest document of a type, from its expiration date (Arizona today).
    public static string DocumentStatus(Document? d)
    {
        if (d is null) return "Missing";
        if (d.Expiration is not { } x) return "Current";
        return x < AzToday ? "Expired" : x <= AzToday.AddMonths(3) ? "ExpiringSoon" : "Current";
    }

    public IEnumerable<string> RequiredFor(Employee e) =>
        Roles(e).SelectMany(r => RequiredTypes.GetValueOrDefault(r) ?? []).Distinct(StringComparer.OrdinalIgnoreCase);

    public static Document? Newest(Employee e, string type) =>
        e.Documents.Where(d => d.Type.Equals(type, StringComparison.OrdinalIgnoreCase)).MaxBy(d => d.UploadedAtUtc);

    // A reminder stands while the newest document of a type expires within 3 months and is not marked reviewed.
    public static IEnumerable<Document> Reminders(Employee e) =>
        e.Documents.Select(d => d.Type).Distinct(StringComparer.OrdinalIgnoreCase).Select(t => Newest(e, t)!)
            .Where(d => d.Expiration is { } x && x <= AzToday.AddMonths(3) && !d.Reviewed);

    // Unit name in a category, from its full name ("Truck 10") or its number ("10"); "" when unknown.
    public string? Unit(string category, string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        value = value.Trim();
        return Units[category].FirstOrDefault(u => u.Equals(value, StringComparison.OrdinalIgnoreCase) || u.EndsWith(" " + value)) ?? "";
    }
}
