/*
 * Supplies the begin and end handlers that CallTarget auto-instrumentation calls around target
 * methods, with one static class for each argument count from none to nine plus one for a params
 * object array. Whatever OnMethodBegin returns in its CallTargetState comes back as the state
 * argument of OnMethodEnd for the same call. Only the no-argument handler starts and stops a span.
 * The others write a line to the console and return a state with no activity, so their OnMethodEnd
 * has nothing to close.
 */
using System;
using System.Diagnostics;
using OpenTelemetry.AutoInstrumentation.CallTarget;

namespace com.priteria.otel.plugins;

/// <summary>
/// Traces a target method that takes no arguments as an internal span named after the instance and
/// the calling method.
/// </summary>
public static class MethodIntegrationWithNoArg
{
    /// <summary>
    /// Every span here comes from this one source, so a tracer provider must listen to this source
    /// name before StartActivity returns anything.
    /// </summary>
    private static readonly ActivitySource Source = new ActivitySource("OpenTelemetry.AutoInstrumentation.customMethod");

    public static CallTargetState OnMethodBegin<TTarget>(TTarget instance)
    {
        StackTrace stackTrace = new StackTrace();

        // Takes the name of the method four frames above this one; if the stack is shallower,
        // GetFrame returns null and the name stays null.
        string? callingMethodName = stackTrace.GetFrame(4)?.GetMethod().Name;
        // Concatenation calls ToString on the instance, so the span name depends on that type's
        // override, and a null instance adds nothing. StartActivity returns null when nothing
        // listens to the source or the sampler drops the span.
        var activity = Source.StartActivity(instance + "." + callingMethodName, ActivityKind.Internal);
        activity?.SetTag("code.function", callingMethodName);
        // The activity, which may be null, travels in the state so that OnMethodEnd can stop this
        // same span.
        return new CallTargetState(activity);
    }

    public static CallTargetReturn OnMethodEnd<TTarget>(TTarget instance, Exception exception, CallTargetState state)
    {
        var activity = state.Activity;
        Console.WriteLine("activity = " + activity);
        // A null activity means OnMethodBegin started no span, so there is nothing to record or
        // stop.
        if (activity is null)
        {
            return CallTargetReturn.GetDefault();
        }

        // A call that threw ends its span as an error, with the exception recorded on it.
        if (exception != null)
        {
            activity.SetStatus(ActivityStatusCode.Error, exception.Message);
            activity.AddException(exception);
        }

        // Stopping sets the end time and passes the finished span to the registered processors and
        // exporters.
        activity.Stop();
        
        Console.WriteLine("OnMethodEnd");
        return CallTargetReturn.GetDefault();
    }
}

public static class MethodIntegrationWithOneArg
{
    public static CallTargetState OnMethodBegin<TTarget, TArg>(TTarget instance, TArg args)
    {
        StackTrace stackTrace = new StackTrace();

        // Uses the same frame lookup as the no-argument handler, but here the name is only
        // printed.
        string? callingMethodName = stackTrace.GetFrame(4)?.GetMethod().Name;
            Console.WriteLine("method = " + callingMethodName);

        Console.WriteLine("OnMethodBegin 1 arguments");

        // The state carries a null activity, so no span is created for one-argument targets.
        return new CallTargetState(null);
    }

    public static CallTargetReturn OnMethodEnd<TTarget>(TTarget instance, Exception exception, CallTargetState state)
    {
        Console.WriteLine("OnMethodEnd");
        return CallTargetReturn.GetDefault();
    }
}

/// <summary>
/// The two- through nine-argument handlers share one shape: OnMethodBegin takes the instance plus
/// one generic parameter per target argument, prints the count and returns an empty state.
/// </summary>
public static class MethodIntegrationWithTwoArg
{
    public static CallTargetState OnMethodBegin<TTarget, TArg, TArg1>(TTarget instance, TArg args, TArg1 args2)
    {
        Console.WriteLine("OnMethodBegin 2 arguments");
        return new CallTargetState(null);
    }

    public static CallTargetReturn OnMethodEnd<TTarget>(TTarget instance, Exception exception, CallTargetState state)
    {
        Console.WriteLine("OnMethodEnd");
        return CallTargetReturn.GetDefault();
    }
}

public static class MethodIntegrationWithThreeArg
{
    public static CallTargetState OnMethodBegin<TTarget, TArg, TArg1, TArg2>(TTarget instance, TArg args, TArg1 args2, TArg2 args3)
    {
        Console.WriteLine("OnMethodBegin 3 arguments");
        return new CallTargetState(null);
    }

    public static CallTargetReturn OnMethodEnd<TTarget>(TTarget instance, Exception exception, CallTargetState state)
    {
        Console.WriteLine("OnMethodEnd");
        return CallTargetReturn.GetDefault();
    }
}

public static class MethodIntegrationWithFourArg
{
    public static CallTargetState OnMethodBegin<TTarget, TArg, TArg1, TArg2, TArg3>(TTarget instance, TArg args, TArg1 args2, TArg2 args3, TArg3 args4)
    {
        Console.WriteLine("OnMethodBegin 4 arguments");
        return new CallTargetState(null);
    }

    public static CallTargetReturn OnMethodEnd<TTarget>(TTarget instance, Exception exception, CallTargetState state)
    {
        Console.WriteLine("OnMethodEnd");
        return CallTargetReturn.GetDefault();
    }
}

public static class MethodIntegrationWithFiveArg
{
    public static CallTargetState OnMethodBegin<TTarget, TArg, TArg1, TArg2, TArg3, TArg4>(TTarget instance, TArg arg1, TArg1 arg2, TArg2 arg3, TArg3 arg4, TArg4 arg5)
    {
        Console.WriteLine("OnMethodBegin 5 arguments");
        return new CallTargetState(null);
    }

    public static CallTargetReturn OnMethodEnd<TTarget>(TTarget instance, Exception exception, CallTargetState state)
    {
        Console.WriteLine("OnMethodEnd");
        return CallTargetReturn.GetDefault();
    }
}

public static class MethodIntegrationWithSixArg
{
    public static CallTargetState OnMethodBegin<TTarget, TArg, TArg1, TArg2, TArg3, TArg4, TArg5>(TTarget instance, TArg arg1, TArg1 arg2, TArg2 arg3, TArg3 arg4, TArg4 arg5, TArg5 arg6)
    {
        Console.WriteLine("OnMethodBegin 6 arguments");
        return new CallTargetState(null);
    }

    public static CallTargetReturn OnMethodEnd<TTarget>(TTarget instance, Exception exception, CallTargetState state)
    {
        Console.WriteLine("OnMethodEnd");
        return CallTargetReturn.GetDefault();
    }
}

public static class MethodIntegrationWithSevenArg
{
    public static CallTargetState OnMethodBegin<TTarget, TArg, TArg1, TArg2, TArg3, TArg4, TArg5, TArg6>(TTarget instance, TArg arg1, TArg1 arg2, TArg2 arg3, TArg3 arg4, TArg4 arg5, TArg5 arg6, TArg6 arg7)
    {
        Console.WriteLine("OnMethodBegin 7 arguments");
        return new CallTargetState(null);
    }

    public static CallTargetReturn OnMethodEnd<TTarget>(TTarget instance, Exception exception, CallTargetState state)
    {
        Console.WriteLine("OnMethodEnd");
        return CallTargetReturn.GetDefault();
    }
}

public static class MethodIntegrationWithEightArg
{
    public static CallTargetState OnMethodBegin<TTarget, TArg, TArg1, TArg2, TArg3, TArg4, TArg5, TArg6, TArg7>(TTarget instance, TArg arg1, TArg1 arg2, TArg2 arg3, TArg3 arg4, TArg4 arg5, TArg5 arg6, TArg6 arg7, TArg7 arg8)
    {
        Console.WriteLine("OnMethodBegin 8 arguments");
        return new CallTargetState(null);
    }

    public static CallTargetReturn OnMethodEnd<TTarget>(TTarget instance, Exception exception, CallTargetState state)
    {
        Console.WriteLine("OnMethodEnd");
        return CallTargetReturn.GetDefault();
    }
}

public static class MethodIntegrationWithNineArg
{
    public static CallTargetState OnMethodBegin<TTarget, TArg, TArg1, TArg2, TArg3, TArg4, TArg5, TArg6, TArg7, TArg8>(TTarget instance, TArg arg1, TArg1 arg2, TArg2 arg3, TArg3 arg4, TArg4 arg5, TArg5 arg6, TArg6 arg7, TArg7 arg8, TArg8 arg9)
    {
        Console.WriteLine("OnMethodBegin 9 arguments");
        return new CallTargetState(null);
    }

    public static CallTargetReturn OnMethodEnd<TTarget>(TTarget instance, Exception exception, CallTargetState state)
    {
        Console.WriteLine("OnMethodEnd");
        return CallTargetReturn.GetDefault();
    }
}

public static class MethodIntegrationWithObjectArr
{
    /// <summary>
    /// Takes the target's arguments as a params object array rather than one generic parameter
    /// each; like the others, it only prints and returns an empty state.
    /// </summary>
    public static CallTargetState OnMethodBegin<TTarget>(TTarget instance, params object[] arguments)
    {
        Console.WriteLine("OnMethodBegin object Array arguments");
        return new CallTargetState(null);
    }

    public static CallTargetReturn OnMethodEnd<TTarget>(TTarget instance, Exception exception, CallTargetState state)
    {
        Console.WriteLine("OnMethodEnd");
        return CallTargetReturn.GetDefault();
    }
}
