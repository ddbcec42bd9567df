// Stand-in for the runtime detour library (MonoMod.RuntimeDetour): hooks kept per target method, run by the host's stand-in methods.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace MonoMod.RuntimeDetour
{
    // A detour cannot be patched into a method here, so a stand-in method that is hookable runs its
    // hooks itself: Hook.StubCall(target, body, args) calls the newest hook first, each hook's
    // orig (its first parameter, a delegate) being the next one, the last being the method's own body.
    public partial class Hook : IDisposable
    {
        static readonly Dictionary<MethodBase, List<Hook>> chains = new Dictionary<MethodBase, List<Hook>>();

        public Hook(MethodBase from, MethodInfo to) : this(from, to, null) { }

        public Hook(MethodBase from, MethodInfo to, object target)
        {
            if (from == null) throw new ArgumentNullException(nameof(from));
            if (to == null) throw new ArgumentNullException(nameof(to));
            Method = from;
            Target = to;
            TargetObject = target;
            Apply();
        }

        public MethodBase Method { get; }
        public MethodInfo Target { get; }
        public object TargetObject { get; }
        public bool IsApplied { get; private set; }

        public void Apply()
        {
            if (IsApplied) return;
            if (!chains.TryGetValue(Method, out var list)) chains[Method] = list = new List<Hook>();
            list.Add(this);
            IsApplied = true;
        }

        public void Undo()
        {
            if (!IsApplied) return;
            if (chains.TryGetValue(Method, out var list)) list.Remove(this);
            IsApplied = false;
        }

        public void Dispose() => Undo();

        // The hooks on a method, newest first (the order they run in).
        public static List<Hook> StubChain(MethodBase method)
        {
            return chains.TryGetValue(method, out var list) ? Enumerable.Reverse(list).ToList() : new List<Hook>();
        }

        // Runs the method through its hooks. args are the method's arguments (the instance first for an
        // instance method); body is the method's own code taking the same arguments.
        public static object StubCall(MethodBase method, Func<object[], object> body, params object[] args)
        {
            return Run(StubChain(method), 0, body, args);
        }

        static object Run(List<Hook> hooks, int index, Func<object[], object> body, object[] args)
        {
            if (index >= hooks.Count) return body(args);
            var hook = hooks[index];
            var parameters = hook.Target.GetParameters();
            var orig = MakeDelegate(parameters[0].ParameterType, next => Run(hooks, index + 1, body, next));
            var call = new object[args.Length + 1];
            call[0] = orig;
            Array.Copy(args, 0, call, 1, args.Length);
            try { return hook.Target.Invoke(hook.Target.IsStatic ? null : hook.TargetObject, call); }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }

        // A delegate of the hook's orig type whose call packs its arguments and hands them to next.
        static Delegate MakeDelegate(Type delegateType, Func<object[], object> next)
        {
            var invoke = delegateType.GetMethod("Invoke");
            var parameters = invoke.GetParameters().Select(p => Expression.Parameter(p.ParameterType, p.Name)).ToArray();
            var packed = Expression.NewArrayInit(typeof(object), parameters.Select(p => Expression.Convert(p, typeof(object))));
            Expression call = Expression.Invoke(Expression.Constant(next), packed);
            if (invoke.ReturnType == typeof(void)) call = Expression.Block(typeof(void), call);
            else call = Expression.Convert(call, invoke.ReturnType);
            return Expression.Lambda(delegateType, call, parameters).Compile();
        }
    }
}
