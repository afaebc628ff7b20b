// Stand-in start: does the front program's part of loading the plug-in, and no more. It builds
// the in-memory front with a sample restaurant, finds the IFrontPlugin in the built plug-in
// assembly, creates it and disposes it.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;
using Resto.Front.Api;
using Resto.Front.Api.InMemory;

public static class Program
{
    public static void Main()
    {
        string folder = AppDomain.CurrentDomain.BaseDirectory;
        JObject config = JObject.Parse(File.ReadAllText(Path.Combine(folder, "SellaRel.config.json")));
        InMemoryFront front = InMemoryFront.Sample(Console.In, Console.Out, (string)config["ProductNumber"], (string)config["DiscountSystem"]);

        Type pluginType = Assembly.LoadFrom(Path.Combine(folder, "Resto.Front.Api.SellaRel.dll")).GetTypes()
            .First(type => typeof(IFrontPlugin).IsAssignableFrom(type));
        front.Log.Info($"Loading plug-in {pluginType.FullName}.");
        using ((IFrontPlugin)Activator.CreateInstance(pluginType))
            front.Log.Info("Plug-in loaded.");
    }
}
