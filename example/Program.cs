// The start: loads the plugin into a small server world with two linked portals and one unlinked,
// runs frames past the broadcast interval, runs each line of standard input in the game console
// with a frame after it, shows what the large map holds, and unloads the plugin.
using System.Linq;
using UnityEngine.UI;

using (var host = new Host())
{
    host.AddWorld();
    for (var i = 0; i < 60; i++)
    {
        host.Frame();
    }
    string line;
    while ((line = System.Console.ReadLine()) != null)
    {
        Console.instance.TryRunCommand(line);
        host.Frame();
    }
    var shown = host.Map.m_mapImageLarge.gameObject.GetComponentsInChildren<Image>();
    System.Console.WriteLine($"Large map: {shown.Count(i => i.name == "Line")} lines, {shown.Count(i => i.name == "Marker")} markers; pins: {string.Join(", ", host.Map.m_pins.Select(p => p.m_name))}");
}
