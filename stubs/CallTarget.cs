// Stand-in for the managed CallTarget API of the plugin's host, the OpenTelemetry .NET automatic
// instrumentation (not served by any registry here). Only the members that the plugin's targets
// and the example's rewritten methods call.
using System;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace OpenTelemetry.AutoInstrumentation.CallTarget;

/// <summary>What a target's OnMethodBegin hands on to its OnMethodEnd.</summary>
public readonly struct CallTargetState
{
    public CallTargetState(Activity activity) => Activity = activity;

    public Activity Activity { get; }
}

/// <summary>What a target's OnMethodEnd returns for a method without a return value.</summary>
public readonly struct CallTargetReturn
{
    public static CallTargetReturn GetDefault() => default;
}

/// <summary>
/// Calls an integration type's OnMethodBegin / OnMethodEnd from an instrumented method. Between the
/// target and the instrumented method stand exactly three frames, none inlined (BeginMethod, Invoke,
/// the compiled call), so the instrumented method is frame 4 as seen from the target.
/// </summary>
public static class CallTargetInvoker
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static CallTargetState BeginMethod<TTarget>(Type integration, TTarget instance, params object[] arguments)
        => (CallTargetState)Invoke(integration, "OnMethodBegin", typeof(TTarget), instance, arguments);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static CallTargetReturn EndMethod<TTarget>(Type integration, TTarget instance, Exception exception, CallTargetState state)
        => (CallTargetReturn)Invoke(integration, "OnMethodEnd", typeof(TTarget), instance, new object[] { exception, state });

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static object Invoke(Type integration, string name, Type target, object instance, object[] arguments)
    {
        // Generic arguments: the target's type, then the arguments' types for as many as the method
        // takes. A method with fewer parameters than arguments (an object array) gets them as one array.
        MethodInfo method = integration.GetMethod(name);
        method = method.MakeGenericMethod(arguments.Select(a => a?.GetType() ?? typeof(object)).Prepend(target)
            .Take(method.GetGenericArguments().Length).ToArray());
        ParameterInfo[] parameters = method.GetParameters();
        object[] values = parameters.Length == arguments.Length + 1 ? arguments.Prepend(instance).ToArray() : new object[] { instance, arguments };

        ParameterExpression input = Expression.Parameter(typeof(object[]));
        Expression call = Expression.Call(method, parameters.Select((p, i) =>
            Expression.Convert(Expression.ArrayIndex(input, Expression.Constant(i)), p.ParameterType)));
        return Expression.Lambda<Func<object[], object>>(Expression.Convert(call, typeof(object)), input).Compile()(values);
    }
}
