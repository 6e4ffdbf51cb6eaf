// The example host: does the native host's part for one command and prints what comes back.
using PELRILOR.Example;
using PELRILOR.Managed.Interfaces;

// Each usage line shows the argument count per command that the checks below enforce.
const string usage = """
    usage: plugins
           <plugin> <settings-file> ls <folder>
           <plugin> <settings-file> attr <path>
           <plugin> <settings-file> get <path> <out-file>
           <plugin> <settings-file> batch <out-folder> <path>...
           <plugin> <settings-file> put <path> <in-file>
           <plugin> <settings-file> mkdir <path>
    Paths take '\' between parts; the root is the empty path.
    """;

// Created before parsing arguments, because listing plug-ins and resolving a name both call
// Describe. It is disposed last, after the session.
using var host = new Host();

if (args.Length == 1 && args[0] == "plugins")
{
    foreach (var plugin in host.Plugins)
    {
        var d = host.Describe(plugin);
        Console.WriteLine($"{d.Index}: {d.Name} {d.Version}");
        Console.WriteLine($"  category {d.Category}, file system {d.FileSystemType}");
        Console.WriteLine($"  read batching {d.ReadBatching}, write batching {d.WriteBatching}, seek {d.SeekFile}, move {d.MoveFile}, configurable {d.Configurable}");
        Console.WriteLine(d.AuthKey == null ? "  auth: none"
            : $"  auth: key {d.AuthKey}, endpoints {d.AuthEndpoint} {d.TokenEndpoint}, scope {d.Scope}, ports {string.Join(' ', d.Ports)}");
    }
    return 0;
}

// The least argument count for each command, counting the plug-in and settings file. For example,
// plugin settings ls has 3 arguments, fewer than 4, so usage is printed. Only batch may take more
// than its least, one extra per extra path.
var counts = new Dictionary<string, int> { ["ls"] = 4, ["attr"] = 4, ["get"] = 5, ["put"] = 5, ["mkdir"] = 4, ["batch"] = 5 };
if (args.Length < 3 || !counts.TryGetValue(args[2], out int least) || args.Length < least || (args[2] != "batch" && args.Length > least))
{
    Console.Error.WriteLine(usage);
    return 2;
}
// Each plug-in is described in turn until one's name matches. -1 stands for no match.
var index = host.Plugins.FirstOrDefault(p => host.Describe(p).Name == args[0], -1);
if (index < 0)
{
    Console.Error.WriteLine($"No plug-in is named '{args[0]}'.");
    return 2;
}

// Only put and mkdir need a writer object. Every other command gets a reader.
using var session = new Session(index, args[1], args[2] is "put" or "mkdir");
ErrorCode result;
switch (args[2])
{
    case "ls":
        var entries = new List<(string Name, FAttributes Attributes)>();
        result = session.List(args[3], entries);
        foreach (var (name, attributes) in entries)
            Console.WriteLine($"{Format(attributes)}  {name}");
        break;
    case "attr":
        result = session.Attributes(args[3], out var found);
        if (result == ErrorCode.SUCCESS)
            Console.WriteLine($"{Format(found)}  {args[3]}");
        break;
    case "get":
        using (var file = File.Create(args[4]))
            result = session.Get(args[3], file);
        break;
    case "put":
        using (var file = File.OpenRead(args[4]))
            result = session.Put(args[3], file);
        break;
    case "mkdir":
        result = session.Mkdir(args[3]);
        break;
    // The checks above admit only six commands, so the default here is batch.
    default:
        // Batch writes its files into this folder, so it has to exist first.
        Directory.CreateDirectory(args[3]);
        result = session.Batch(args[3], args[4..]);
        break;
}
Console.WriteLine(result);
// Exit code 0 means success and 1 means the plug-in answered an error. Code 2 is used for usage
// errors and unknown plug-ins.
return result == ErrorCode.SUCCESS ? 0 : 1;

// The size column is right-aligned in 10 characters, and a missing size or date prints as '-'.
// Anything with the Directory flag is shown as a folder.
static string Format(FAttributes a) =>
    $"{(a.Type.HasFlag(FileType.Directory) ? "folder" : "file"),-6} {(a.Size?.ToString() ?? "-"),10}  {(a.LastModificationDate?.ToString("yyyy-MM-dd HH:mm") ?? "-"),-16}";
