// The host's part of the Smartdok sync: reads the settings, connects to the Uni database,
// runs each handler of SmartdokSyncManager once and prints what they say.
// Usage: SmartdokSync settings.json [last change, e.g. 2026-01-01]
using System;
using System.Globalization;
using System.IO;
using Fennotor.Interop.UniV3;
using Fennotor.Interop.UniV3.UserConnections;
using Fennotor.Sync;
using Fennotor.Sync.Smartdok;
using Newtonsoft.Json;

var settings = File.ReadAllText(args[0]);
var connection = ConnectionHelper.CreateUniClientConnectionFromUS(JsonConvert.DeserializeObject<US>(settings));
var syncManager = new SmartdokSyncManager(connection, JsonConvert.DeserializeObject<SmartdokSyncConnectionInfo>(settings));
var lastChange = args.Length > 1 ? DateTime.Parse(args[1], CultureInfo.InvariantCulture) : DateTime.MinValue;

foreach (var handler in syncManager.SyncHandlers)
{
    Console.WriteLine($"== {handler.DisplayName}");
    handler.Message += (sender, message) => Console.WriteLine(message);
    var result = handler.Sync(new SyncRegisterArgs { LastChange = lastChange });
    Console.WriteLine($"-> {result.Status} {result.StatusDescription}");
    foreach (var record in result.RecordResults ?? Array.Empty<SyncRecordResult>())
        Console.WriteLine($"   {record.PK}: {record.Status} {record.StatusDescription}");
}
