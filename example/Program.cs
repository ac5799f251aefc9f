// Plays the COM client: creates KGnPatag, calls Set_Appserver(HOST, PORT), then makes one call a
// line of standard input, the member's name and its arguments separated by '|', found late-bound.
// Usage: dotnet run --project example -- HOST PORT
using System;
using System.Linq;
using System.Reflection;
using KGnPatagBD;

// Runs one call per line until input ends, when ReadLine gives null; a failing call prints its
// error and the loop goes on.
var patag = new KGnPatag();
patag.Set_Appserver(args[0], args[1]);
for (string line; (line = Console.ReadLine()) != null;)
{
    var words = line.Split('|');
    try
    {
        // A name with no public method gives null here, so the next line throws and the catch
        // below prints it.
        var method = typeof(KGnPatag).GetMethod(words[0]);
        var parameters = method.GetParameters();
        var values = new object[parameters.Length];
        int next = 1;
        // Words after the name fill the non-out parameters in order; out parameters take no word,
        // and a missing word becomes null. For example "Generic|a;b" gives pDataIN the array {"a",
        // "b"} and leaves pDataOUT for the call to set.
        foreach (var parameter in parameters.Where(parameter => !parameter.IsOut))
            values[parameter.Position] = Argument(parameter.ParameterType, words.ElementAtOrDefault(next++));
        var result = method.Invoke(patag, values);
        if (method.ReturnType != typeof(void))
            Console.WriteLine("result = " + Show(result));
        foreach (var parameter in parameters.Where(parameter => parameter.ParameterType.IsByRef))
            Console.WriteLine(parameter.Name + " = " + Show(values[parameter.Position]));
    }
    catch (Exception e)
    {
        // Invoke wraps the called method's exception, so the inner one is printed.
        var error = e is TargetInvocationException ? e.InnerException : e;
        Console.WriteLine(error.GetType().FullName + ": " + error.Message);
    }
}
patag.Dispose();

static object Argument(Type type, string text)
{
    type = type.IsByRef ? type.GetElementType() : type;
    if (type == typeof(int))
        return int.Parse(text);
    if (type == typeof(string) || text == null)
        return text;
    if (text == "DBNull")
        return DBNull.Value;
    if (text == "null")
        return null;
    // A word with ';' becomes an array of its non-empty pieces, so "a;b;" gives {"a", "b"}.
    return text.Contains(';') ? text.Split(';', StringSplitOptions.RemoveEmptyEntries).ToArray<object>() : text;
}

static string Show(object value) => value switch
{
    null => "null",
    DBNull => "DBNull",
    object[] items => "{" + string.Join(", ", items.Select(Show)) + "}",
    _ => value.ToString()
};
