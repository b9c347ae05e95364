// The start: loads the plug-in as BepInEx would, builds a city, starts a new game and lets game
// time pass, printing the plug-in's log and what reaches the player.
//   dotnet run --project example -- --hours 30 [--seed 1]
// Exits 1 when an error was logged or a frame threw.
using System;
using System.Globalization;
using System.Linq;
using Example;
using UnityEngine;

float hours = 30f;
int seed = 1;
for (int i = 0; i < args.Length; i++)
{
    string value = i + 1 < args.Length ? args[i + 1] : null;
    switch (args[i])
    {
        case "--hours" when float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out hours) && hours >= 0f:
        case "--seed" when int.TryParse(value, out seed):
            i++;
            break;
        default:
            Console.Error.WriteLine("usage: Example [--hours N] [--seed N]   (game hours to run, default 30; the city's seed, default 1)");
            return 2;
    }
}

Host.Start();
var player = Host.NewGame(seed);
Console.WriteLine($"[host] city {seed}: City Hall with " +
                  string.Join(", ", City.Divisions.Select(d => $"{d.name} (captain {d.director?.GetCitizenName()}, floor {d.address.floor.floor})")) +
                  $"; {CityData.Instance.citizenDirectory.Count} citizens. You are {player.GetCitizenName()}, at home in {player.home.name}.");
Console.WriteLine($"[host] {Host.Clock()}: running {hours:0.##} game hours");

int notes = InterfaceController.Instance.notifications.Count, mails = CitizenContact.Vmail.Inbox.Count;
int startMoney = GameplayController.Instance.money, frames = Time.frameCount;
Host.Run(hours, line => Console.WriteLine("[player] " + line));
notes = InterfaceController.Instance.notifications.Count - notes;
mails = CitizenContact.Vmail.Inbox.Count - mails;

var errors = Host.Errors();
Console.WriteLine($"[host] {Host.Clock()}: ran {hours:0.##} game hours in {Time.frameCount - frames} frames; " +
                  $"the player got {notes} messages and {mails} vmails, money {startMoney} -> {GameplayController.Instance.money}; " +
                  $"{errors.Count} errors");
return errors.Count == 0 ? 0 : 1;
