// Stand-in for SolidWorks (the host CAD system, not rebuilt): a plain in-memory application, not the real one.
// Every SolidWorks object the project sees is a DynamicProxy over the interop interfaces its kind answers to; one
// interceptor hands each call to the record-keeping class behind it when that class has a member of the same name,
// and otherwise answers a neutral value (what has nothing to model answers with a neutral value).
using System.Collections;
using System.Reflection;
using Castle.DynamicProxy;

namespace SolidWorks.Interop.sldworks.StandIn;

/// <summary>Lets the stand-in find the record behind an object it handed out.</summary>
public interface IStandInObject
{
    StandInObject Record { get; }
}

/// <summary>A record behind one SolidWorks object: its members answer the interop calls of the same name.</summary>
public abstract class StandInObject
{
    private static readonly ProxyGenerator Generator = new();
    private static readonly Assembly Interop = typeof(ISldWorks).Assembly;
    private readonly Dictionary<string, Delegate> _events = new(StringComparer.Ordinal);
    private object? _proxy;

    /// <summary>The interop interfaces (by name) a real object of this kind answers to; undeclared names are skipped.</summary>
    protected abstract string[] Kinds { get; }

    /// <summary>The object handed out to the project's code.</summary>
    public object Proxy
    {
        get
        {
            if (_proxy != null) return _proxy;
            var types = Kinds.Select(n => Interop.GetType("SolidWorks.Interop.sldworks." + n)).Where(t => t != null).Cast<Type>().ToList();
            types.Add(typeof(IStandInObject));
            _proxy = Generator.CreateInterfaceProxyWithoutTarget(types[0], types.Skip(1).ToArray(), new Dispatcher(this));
            return _proxy;
        }
    }

    /// <summary>Calls the handlers the project added to the named event (each SolidWorks event handler returns an int).
    /// A handler that throws does not stop the others or the call that raised the event, as in SolidWorks.</summary>
    protected void Raise(string eventName, params object?[] args)
    {
        if (!_events.TryGetValue(eventName, out var handlers)) return;
        foreach (var handler in handlers.GetInvocationList())
        {
            try
            {
                handler.DynamicInvoke(args);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine($"SolidWorks stand-in: a {eventName} handler threw: {(ex.InnerException ?? ex).Message}");
            }
        }
    }

    public static StandInObject? RecordOf(object? o) => (o as IStandInObject)?.Record;

    public static T? RecordOf<T>(object? o) where T : StandInObject => RecordOf(o) as T;

    private sealed class Dispatcher(StandInObject record) : IInterceptor
    {
        public void Intercept(IInvocation invocation)
        {
            var method = invocation.Method;
            var name = method.Name;
            if (method.DeclaringType == typeof(IStandInObject))
            {
                invocation.ReturnValue = record;
                return;
            }
            if (IsEventAccessor(method, out var eventName))
            {
                var handler = (Delegate)invocation.Arguments[0];
                record._events.TryGetValue(eventName, out var current);
                record._events[eventName] = name.StartsWith("add_", StringComparison.Ordinal)
                    ? Delegate.Combine(current, handler)
                    : Delegate.Remove(current, handler)!;
                return;
            }

            var args = invocation.Arguments;
            var target = FindMember(record.GetType(), method, args);
            if (target == null && FindRaw(record.GetType(), method) is { } raw)
            {
                // A record member taking the whole argument list (object[]) for calls with long neutral tails.
                var rawResult = raw.Invoke(record, [args.Select(a => a is IStandInObject s ? s.Record : a).ToArray()]);
                FillNeutralOuts(invocation);
                if (method.ReturnType != typeof(void)) invocation.ReturnValue = Outgoing(rawResult, method.ReturnType);
                return;
            }
            if (target == null)
            {
                invocation.ReturnValue = Neutral(method.ReturnType);
                FillNeutralOuts(invocation);
                return;
            }
            var parameters = target.GetParameters();
            var callArgs = new object?[args.Length];
            for (var i = 0; i < args.Length; i++)
                callArgs[i] = Incoming(args[i], parameters[i].ParameterType);
            object? result;
            try
            {
                result = target.Invoke(record, callArgs);
            }
            catch (TargetInvocationException ex) when (ex.InnerException != null)
            {
                throw ex.InnerException;
            }
            var declared = method.GetParameters();
            for (var i = 0; i < declared.Length; i++)
                if (declared[i].ParameterType.IsByRef)
                    invocation.SetArgumentValue(i, Outgoing(callArgs[i], declared[i].ParameterType.GetElementType()!));
            if (method.ReturnType != typeof(void))
                invocation.ReturnValue = Outgoing(result, method.ReturnType);
        }

        private static bool IsEventAccessor(MethodInfo method, out string eventName)
        {
            eventName = "";
            if (!method.IsSpecialName || method.GetParameters().Length != 1) return false;
            if (!typeof(Delegate).IsAssignableFrom(method.GetParameters()[0].ParameterType)) return false;
            if (method.Name.StartsWith("add_", StringComparison.Ordinal) || method.Name.StartsWith("remove_", StringComparison.Ordinal))
            {
                eventName = method.Name.Substring(method.Name.IndexOf('_') + 1);
                return true;
            }
            return false;
        }

        /// <summary>The record's member of the same name and arity whose parameters take the arguments.</summary>
        private static MethodInfo? FindMember(Type recordType, MethodInfo method, object?[] args)
        {
            // GetType on the interop objects (the document or segment kind) is KindCode on the records.
            var name = method.Name == "GetType" ? "KindCode" : method.Name;
            var candidates = new List<MethodInfo>();
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public;
            if (method.IsSpecialName && (name.StartsWith("get_", StringComparison.Ordinal) || name.StartsWith("set_", StringComparison.Ordinal)))
            {
                var property = recordType.GetProperty(name.Substring(4), flags);
                var accessor = name[0] == 'g' ? property?.GetGetMethod() : property?.GetSetMethod();
                if (accessor != null && accessor.GetParameters().Length == args.Length) candidates.Add(accessor);
            }
            candidates.AddRange(recordType.GetMethods(flags).Where(m => m.Name == name && !m.IsSpecialName && m.DeclaringType != typeof(object) && m.GetParameters().Length == args.Length));
            foreach (var candidate in candidates)
            {
                var ps = candidate.GetParameters();
                var fits = true;
                for (var i = 0; i < ps.Length && fits; i++)
                    fits = Fits(args[i], ps[i].ParameterType);
                if (fits) return candidate;
            }
            return null;
        }

        private static MethodInfo? FindRaw(Type recordType, MethodInfo method) =>
            method.GetParameters().Length == 1 && method.GetParameters()[0].ParameterType == typeof(object[])
                ? null
                : recordType.GetMethods(BindingFlags.Instance | BindingFlags.Public).FirstOrDefault(m =>
                    m.Name == method.Name && m.GetParameters() is { Length: 1 } ps && ps[0].ParameterType == typeof(object[]));

        private static bool Fits(object? arg, Type parameterType)
        {
            var type = parameterType.IsByRef ? parameterType.GetElementType()! : parameterType;
            if (arg == null) return !type.IsValueType || Nullable.GetUnderlyingType(type) != null;
            if (type.IsInstanceOfType(arg)) return true;
            if (arg is IStandInObject s) return type.IsInstanceOfType(s.Record);
            if (type.IsPrimitive && arg is IConvertible && arg.GetType().IsPrimitive) return true;
            if (type.IsEnum && arg is int) return true;
            return false;
        }

        private static object? Incoming(object? arg, Type parameterType)
        {
            var type = parameterType.IsByRef ? parameterType.GetElementType()! : parameterType;
            if (arg == null || type.IsInstanceOfType(arg)) return arg;
            if (arg is IStandInObject s) return s.Record;
            if (type.IsEnum) return Enum.ToObject(type, arg);
            return Convert.ChangeType(arg, type);
        }

        /// <summary>A record's answer as the interop member declares it: records become their objects, lists arrays.</summary>
        private static object? Outgoing(object? value, Type type)
        {
            if (value == null) return type.IsValueType ? Activator.CreateInstance(type) : null;
            if (value is StandInObject r) value = r.Proxy;
            // Arrays of plain values (double[], string[], bool[]) go as they are; lists go as arrays of the declared
            // element type (object[] where the member answers object), records in them as their objects.
            var plainArray = value is Array a && (a.GetType().GetElementType()!.IsPrimitive || a is string[]);
            if (type.IsInstanceOfType(value) && (plainArray || value is not IEnumerable || value is string || value is Array)) return value;
            if (value is IEnumerable items && value is not string)
            {
                if (!type.IsArray && type != typeof(object)) return Neutral(type);
                if (plainArray) return value;
                var list = items.Cast<object?>().Select(i => i is StandInObject ir ? ir.Proxy : i).ToList();
                // Strings and numbers go as string[] / double[] (which still cast to object[] for strings).
                var elementType = type.IsArray ? type.GetElementType()!
                    : list.Count > 0 && list.All(i => i is string) ? typeof(string)
                    : list.Count > 0 && list.All(i => i is double) ? typeof(double)
                    : typeof(object);
                var result = Array.CreateInstance(elementType, list.Count);
                for (var i = 0; i < list.Count; i++)
                    result.SetValue(Outgoing(list[i], elementType), i);
                return result;
            }
            if (type.IsEnum) return Enum.ToObject(type, value);
            if (type.IsPrimitive && value is IConvertible) return Convert.ChangeType(value, type);
            if (type == typeof(string)) return value.ToString();
            return Neutral(type);
        }

        private static object? Neutral(Type type)
        {
            if (type == typeof(void)) return null;
            if (type == typeof(string)) return "";
            if (type.IsArray) return Array.CreateInstance(type.GetElementType()!, 0);
            return type.IsValueType ? Activator.CreateInstance(type) : null;
        }

        private static void FillNeutralOuts(IInvocation invocation)
        {
            var ps = invocation.Method.GetParameters();
            for (var i = 0; i < ps.Length; i++)
                if (ps[i].IsOut)
                    invocation.SetArgumentValue(i, Neutral(ps[i].ParameterType.GetElementType()!));
        }
    }
}
