/*
 * Serves two GET actions named after their methods: Hooks calls each of the eleven hooked methods
 * once, and Loopback fetches Hooks from the same host over HTTP. Each hooked method wraps a
 * console write between CallTargetInvoker.BeginMethod and EndMethod. BeginMethod hands the
 * integration's OnMethodBegin the controller and the arguments, and returns a state. EndMethod
 * gets that state back along with the exception, if the body threw. Both calls must name the same
 * integration type, because EndMethod looks up OnMethodEnd on it and casts its result to
 * CallTargetReturn.
 */
using System;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using com.priteria.otel.plugins;
using Microsoft.AspNetCore.Mvc;
using OpenTelemetry.AutoInstrumentation.CallTarget;

namespace dotnetCoreApp.Controllers;

/// <summary>
/// The eleven methods that NDOtelPlugin.ConfigureTracesOptions registers, each written as the
/// host's profiler rewrites it: the target's OnMethodBegin at entry, its OnMethodEnd with the state
/// and any exception at exit. They are kept from inlining so that each stays a frame of its own.
/// </summary>
[Route("[action]")]
public class HomeController : ControllerBase
{
    /// <summary>
    /// Static, so every Loopback request reuses one client; its outgoing call is traced by the HTTP
    /// client instrumentation that Program adds.
    /// </summary>
    private static readonly HttpClient Client = new HttpClient();

    /// <summary>Runs all eleven hooked methods.</summary>
    [HttpGet]
    public string Hooks()
    {
        // The arguments are plain constants, and only their runtime types matter to the hooks,
        // because Invoke builds each target's generic arguments from the values.
        customFunction();
        customFunction1("one");
        customFunction2(new object(), "two");
        // The null has no runtime type, so Invoke uses object for it: the generic arguments become
        // HomeController, Int32, String, Object, for as many as OnMethodBegin declares.
        customFunction3(3, "three", null);
        customFunction4(1, 2, 3, 4);
        customFunction5(1, 2, 3, 4, 5);
        customFunction6(1, 2, 3, 4, 5, 6);
        customFunction7(1, 2, 3, 4, 5, 6, 7);
        customFunction8(1, 2, 3, 4, 5, 6, 7, 8);
        customFunction9(1, 2, 3, 4, 5, 6, 7, 8, 9);
        customFunctionObj(1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13);
        // Loopback receives this text and prefixes it.
        return "ran the eleven hooked methods\n";
    }

    /// <summary>Calls Hooks of this same app over loopback.</summary>
    [HttpGet]
    public async Task<string> Loopback()
        => "Hooks answered: " + await Client.GetStringAsync($"{Request.Scheme}://{Request.Host}/Hooks");

    /// <summary>
    /// NonAction keeps MVC from routing this public method as an action. NoInlining keeps the frame
    /// count the targets depend on.
    /// </summary>
    [NonAction, MethodImpl(MethodImplOptions.NoInlining)]
    public void customFunction()
    {
        // BeginMethod sits outside the try, so if resolving or running OnMethodBegin throws, the
        // exception leaves Hooks and the calls after this one are skipped.
        var state = CallTargetInvoker.BeginMethod(typeof(MethodIntegrationWithNoArg), this);
        // Assigned only in the catch, so it stays null on a normal return and EndMethod can tell
        // the two exits apart.
        Exception exception = null;
        // The bare throw rethrows with the original stack after the exception is recorded, and the
        // finally runs EndMethod on both paths, so whatever the target began is also ended on
        // failure.
        try { Console.WriteLine("customFunction body"); }
        catch (Exception e) { exception = e; throw; }
        finally { CallTargetInvoker.EndMethod(typeof(MethodIntegrationWithNoArg), this, exception, state); }
    }

    [NonAction, MethodImpl(MethodImplOptions.NoInlining)]
    public void customFunction1(string a)
    {
        // The string is boxed into the params array, and Invoke takes its generic argument from
        // the value's runtime type, String.
        var state = CallTargetInvoker.BeginMethod(typeof(MethodIntegrationWithOneArg), this, a);
        Exception exception = null;
        try { Console.WriteLine("customFunction1 body"); }
        catch (Exception e) { exception = e; throw; }
        finally { CallTargetInvoker.EndMethod(typeof(MethodIntegrationWithOneArg), this, exception, state); }
    }

    [NonAction, MethodImpl(MethodImplOptions.NoInlining)]
    public void customFunction2(object a, object b)
    {
        // Both parameters are declared object, but Hooks passes an object and a string, so the
        // generic arguments come from the values (Object, String), not from the declared types.
        var state = CallTargetInvoker.BeginMethod(typeof(MethodIntegrationWithTwoArg), this, a, b);
        Exception exception = null;
        try { Console.WriteLine("customFunction2 body"); }
        catch (Exception e) { exception = e; throw; }
        finally { CallTargetInvoker.EndMethod(typeof(MethodIntegrationWithTwoArg), this, exception, state); }
    }

    [NonAction, MethodImpl(MethodImplOptions.NoInlining)]
    public void customFunction3(int a, string b, object c)
    {
        var state = CallTargetInvoker.BeginMethod(typeof(MethodIntegrationWithThreeArg), this, a, b, c);
        Exception exception = null;
        try { Console.WriteLine("customFunction3 body"); }
        catch (Exception e) { exception = e; throw; }
        finally { CallTargetInvoker.EndMethod(typeof(MethodIntegrationWithThreeArg), this, exception, state); }
    }

    [NonAction, MethodImpl(MethodImplOptions.NoInlining)]
    public void customFunction4(int a, int b, int c, int d)
    {
        // Each int is boxed in the params array and unboxed again by the Convert in the compiled
        // call, since its generic argument is Int32.
        var state = CallTargetInvoker.BeginMethod(typeof(MethodIntegrationWithFourArg), this, a, b, c, d);
        Exception exception = null;
        try { Console.WriteLine("customFunction4 body"); }
        catch (Exception e) { exception = e; throw; }
        finally { CallTargetInvoker.EndMethod(typeof(MethodIntegrationWithFourArg), this, exception, state); }
    }

    [NonAction, MethodImpl(MethodImplOptions.NoInlining)]
    public void customFunction5(int a, int b, int c, int d, int e5)
    {
        var state = CallTargetInvoker.BeginMethod(typeof(MethodIntegrationWithFiveArg), this, a, b, c, d, e5);
        Exception exception = null;
        try { Console.WriteLine("customFunction5 body"); }
        catch (Exception e) { exception = e; throw; }
        finally { CallTargetInvoker.EndMethod(typeof(MethodIntegrationWithFiveArg), this, exception, state); }
    }

    [NonAction, MethodImpl(MethodImplOptions.NoInlining)]
    public void customFunction6(int a, int b, int c, int d, int e5, int f)
    {
        var state = CallTargetInvoker.BeginMethod(typeof(MethodIntegrationWithSixArg), this, a, b, c, d, e5, f);
        Exception exception = null;
        try { Console.WriteLine("customFunction6 body"); }
        catch (Exception e) { exception = e; throw; }
        finally { CallTargetInvoker.EndMethod(typeof(MethodIntegrationWithSixArg), this, exception, state); }
    }

    [NonAction, MethodImpl(MethodImplOptions.NoInlining)]
    public void customFunction7(int a, int b, int c, int d, int e5, int f, int g)
    {
        var state = CallTargetInvoker.BeginMethod(typeof(MethodIntegrationWithSevenArg), this, a, b, c, d, e5, f, g);
        Exception exception = null;
        try { Console.WriteLine("customFunction7 body"); }
        catch (Exception e) { exception = e; throw; }
        finally { CallTargetInvoker.EndMethod(typeof(MethodIntegrationWithSevenArg), this, exception, state); }
    }

    [NonAction, MethodImpl(MethodImplOptions.NoInlining)]
    public void customFunction8(int a, int b, int c, int d, int e5, int f, int g, int h)
    {
        var state = CallTargetInvoker.BeginMethod(typeof(MethodIntegrationWithEightArg), this, a, b, c, d, e5, f, g, h);
        Exception exception = null;
        try { Console.WriteLine("customFunction8 body"); }
        catch (Exception e) { exception = e; throw; }
        finally { CallTargetInvoker.EndMethod(typeof(MethodIntegrationWithEightArg), this, exception, state); }
    }

    [NonAction, MethodImpl(MethodImplOptions.NoInlining)]
    public void customFunction9(int a, int b, int c, int d, int e5, int f, int g, int h, int i)
    {
        var state = CallTargetInvoker.BeginMethod(typeof(MethodIntegrationWithNineArg), this, a, b, c, d, e5, f, g, h, i);
        Exception exception = null;
        try { Console.WriteLine("customFunction9 body"); }
        catch (Exception e) { exception = e; throw; }
        finally { CallTargetInvoker.EndMethod(typeof(MethodIntegrationWithNineArg), this, exception, state); }
    }

    [NonAction, MethodImpl(MethodImplOptions.NoInlining)]
    public void customFunctionObj(int a, int b, int c, int d, int e5, int f, int g, int h, int i, int j, int k, int l, int m)
    {
        // Unless OnMethodBegin here declares fourteen parameters (the instance plus thirteen),
        // Invoke passes the instance and the thirteen boxed values together as one object array.
        var state = CallTargetInvoker.BeginMethod(typeof(MethodIntegrationWithObjectArr), this, a, b, c, d, e5, f, g, h, i, j, k, l, m);
        Exception exception = null;
        try { Console.WriteLine("customFunctionObj body"); }
        catch (Exception e) { exception = e; throw; }
        finally { CallTargetInvoker.EndMethod(typeof(MethodIntegrationWithObjectArr), this, exception, state); }
    }
}
