// Does a script host's part for the control, as no COM host runs here: creates PcPosActivexControl, prints each event
// as "EventName: <JSON>", and takes its arguments in order, each as a script's late-bound call:
//   Name=value        sets a property
//   Name(arg,...)     calls a method (an argument with a comma goes in double quotes) and prints what it returns,
//                     with the values of its out parameters
//   Name              reads a property, or calls a method without arguments
//   Sleep(ms)         waits, so that events can arrive
using System;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using PcPosActivex;

namespace PcPosHost
{
    static class Program
    {
        static void Print(string name, object value) => Console.WriteLine(name + ": " + JsonConvert.SerializeObject(value));

        static object Parse(string value, Type type) =>
            TypeDescriptor.GetConverter(type.IsByRef ? type.GetElementType() : type).ConvertFromInvariantString(value);

        static int Main(string[] args)
        {
            var control = new PcPosActivexControl();
            var print = typeof(Program).GetMethod(nameof(Print), BindingFlags.NonPublic | BindingFlags.Static);
            foreach (var e in typeof(PcPosActivexControl).GetEvents())
            {
                var arg = Expression.Parameter(e.EventHandlerType.GetMethod("Invoke").GetParameters()[0].ParameterType);
                var body = Expression.Call(print, Expression.Constant(e.Name), Expression.Convert(arg, typeof(object)));
                e.AddEventHandler(control, Expression.Lambda(e.EventHandlerType, body, arg).Compile());
            }
            foreach (var call in args)
            {
                var m = Regex.Match(call, @"^(\w+)(?:=(.*)|\((.*)\))?$", RegexOptions.Singleline);
                var name = m.Groups[1].Value;
                var property = typeof(PcPosActivexControl).GetProperty(name);
                try
                {
                    if (m.Groups[2].Success)
                        property.SetValue(control, Parse(m.Groups[2].Value, property.PropertyType));
                    else if (property != null)
                        Print(name, property.GetValue(control));
                    else
                    {
                        var given = Regex.Matches(m.Groups[3].Value, "\"([^\"]*)\"|([^,]+)").Cast<Match>()
                            .Select(a => a.Groups[1].Success ? a.Groups[1].Value : a.Groups[2].Value.Trim()).ToArray();
                        if (name == "Sleep")
                        {
                            Thread.Sleep(int.Parse(given[0]));
                            continue;
                        }
                        var method = typeof(PcPosActivexControl).GetMethods().First(x => x.Name == name && x.GetParameters().Length == given.Length);
                        var parameters = method.GetParameters();
                        var values = parameters.Select((p, i) => Parse(given[i], p.ParameterType)).ToArray();
                        var result = method.Invoke(control, values);
                        if (parameters.Any(p => p.IsOut))
                            Print(name, new[] { result }.Concat(values));
                        else if (method.ReturnType != typeof(void))
                            Print(name, result);
                    }
                }
                catch (Exception ex)
                {
                    var error = ex is TargetInvocationException ? ex.InnerException : ex;
                    Console.WriteLine(name + " failed: " + error.GetType().Name + ": " + error.Message);
                    return 1;
                }
            }
            return 0;
        }
    }
}
