// The start: the host's part that runs the add-in's action from the list of register documents.
using System.Reflection;
using Soneta.Business;
using Soneta.Core;
using Soneta.Types;
using ValvoLix.Eksport;

// The register list's parameters cover the current month: on any day of February 2026 that is
// 2026-02-01..2026-02-28.
var session = new Session(new Login());
var context = new Context(session);
var first = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
context.Set(new DokEwidencja.Params { Zakres = new FromTo(first, first.AddMonths(1).AddDays(-1)) });

// The worker is the first type in the add-in's assembly with a method marked [Action]; First
// throws if there is none.
var worker = typeof(ExportParams).Assembly.GetTypes()
    .First(t => t.GetMethods().Any(m => m.IsDefined(typeof(ActionAttribute))));
try
{
    var instance = Activator.CreateInstance(worker, true);
    // Each [Context] property gets the context's object of that exact type, or a new one built
    // from the context.
    foreach (var property in worker.GetProperties().Where(p => p.IsDefined(typeof(ContextAttribute))))
        property.SetValue(instance, context[property.PropertyType, false] ?? Activator.CreateInstance(property.PropertyType, context));
    Console.WriteLine(worker.GetMethods().First(m => m.IsDefined(typeof(ActionAttribute))).Invoke(instance, null));
    return 0;
}
catch (TargetInvocationException e)
{
    // Reflection wraps what the action throws, so the action's own message is printed, with exit
    // code 1.
    Console.WriteLine(e.InnerException.Message);
    return 1;
}
