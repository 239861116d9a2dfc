/*
 * Runs the AutoNumber plug-in from the command line against the in-memory stubs. Each argument
 * becomes a new record of that entity, numbered by the plug-in and then stored, and the program
 * prints the number and the settings counter.
 */
using System;
using Microsoft.Xrm.Sdk;
using Stubs;

namespace AutoNumber.Example
{
    // Does the server's part for a Create message of each entity named on the command line.
    class Program
    {
        static void Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("usage: dotnet run --project example -- <entity logical name>...");
                return;
            }
            AutoNumber plugin = new AutoNumber();
            OrganizationService service = new OrganizationService();
            foreach (string name in args)
            {
                Entity target = new Entity(name);
                PluginExecutionContext context = new PluginExecutionContext { MessageName = "Create", Stage = 20, Depth = 1, PrimaryEntityName = name, UserId = Guid.NewGuid() };
                context.InputParameters["Target"] = target;
                plugin.Execute(new ServiceProvider(context, service));
                // The record is stored only after Execute, as on a pre-operation Create, so the
                // number the plug-in wrote into the target is saved with it.
                service.Create(target);

                string number = target.Contains("pm_purchaseordernumber") ? target.GetAttributeValue<string>("pm_purchaseordernumber") : "no number written";
                // Reads the counter back from the first settings record the plug-in keeps for this
                // entity.
                int counter = plugin.GetAllAutoNumbers(service, name)[0].GetAttributeValue<int>("pm_uniquenumber");
                Console.WriteLine(name + ": " + number + " (counter " + counter + ")");
            }
        }
    }
}
