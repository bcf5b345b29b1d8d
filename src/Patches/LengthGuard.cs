/*
 * Installs IL hooks on generated RPC handlers in every loaded assembly that references Netcode, so
 * that each array or string read from a message is preceded by a call to Check. HookAll covers
 * assemblies already loaded and also those loaded later. HookTypes picks the NetworkBehaviour
 * types, ReadsLength filters their handlers by scanning raw IL, and Guard rewrites the handlers
 * that qualify. ElementSize serves both the scan and the rewrite, so the two agree on which reads
 * get a guard and on the byte size per element. The hooks list holds every ILHook that is created.
 */
using Mono.Cecil;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;
using MonoMod.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Unity.Netcode;

namespace AntiHacker.Patches;

// Before every array or string read in a generated RPC handler, checks the element count
// against the bytes left in the message.
internal static class LengthGuard
{
    const BindingFlags Statics = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static;

    static readonly List<ILHook> hooks = new();
    static readonly MethodInfo check = typeof(LengthGuard).GetMethod(nameof(Check), Statics);

    public static void HookAll()
    {
        // Subscribing before the scan means an assembly that loads while the existing ones are
        // being walked is still seen.
        AppDomain.CurrentDomain.AssemblyLoad += (_, e) => Hook(e.LoadedAssembly);
        foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            Hook(assembly);
    }

    public static bool Fits(int count, int size, int remaining)
    {
        // Widening to long keeps a huge count from overflowing: 600,000,000 elements of 4 bytes is
        // 2.4 billion, which is beyond int range, and it fails against any real remaining count. A
        // negative count always fails.
        return count >= 0 && (long)count * size <= remaining;
    }

    static unsafe void Check(ref FastBufferReader reader, int size, __RpcParams rpcParams)
    {
        // The length prefix is the 4-byte int at the current position, so the bytes left for
        // elements exclude it. If fewer than 4 bytes remain, Check returns without testing
        // anything.
        int remaining = reader.Length - reader.Position - 4;
        // Example: a prefix of 1000 with element size 4 needs 4000 bytes, so with 100 bytes left
        // the code falls through to the rejection below.
        if (remaining < 0 || Fits(*(int*)reader.GetUnsafePtrAtCurrentPosition(), size, remaining)) return;

        // The sender comes from Security.CurrentSender when it has a value, and otherwise from the
        // RPC parameters.
        ulong sender = Security.CurrentSender ?? rpcParams.Server.Receive.SenderClientId;
        NetworkManager manager = NetworkManager.Singleton;
        if (manager != null && manager.IsServer && sender != 0UL)
            Security.Punish(sender, "RPC array longer than its message");
        // Throwing always aborts the handler before the oversized read, even when no punishment
        // was applied.
        throw new OverflowException("RPC array longer than its message");
    }

    static void Hook(Assembly assembly)
    {
        try
        {
            HookTypes(assembly);
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"Skipped RPC length checks in {assembly.GetName().Name}: {ex.Message}");
        }
    }

    static void HookTypes(Assembly assembly)
    {
        // Netcode's own assembly and assemblies that don't reference it are skipped, because
        // neither holds these generated handlers.
        if (assembly.IsDynamic || assembly == typeof(NetworkBehaviour).Assembly || !References(assembly)) return;

        Type[] types;
        try
        {
            types = assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException ex)
        {
            // A partial load still yields the loadable types; the null entries are filtered out
            // below.
            types = ex.Types;
        }

        foreach (Type type in types)
        {
            if (type == null || !Derives(type, typeof(NetworkBehaviour))) continue;
            try
            {
                // Only static handlers declared on the type itself are hooked, and only when
                // ReadsLength finds a read that gets a guard.
                hooks.AddRange(type.GetMethods(BindingFlags.DeclaredOnly | Statics)
                    .Where(handler => handler.Name.StartsWith("__rpc_handler_", StringComparison.Ordinal) && ReadsLength(handler))
                    .Select(handler => new ILHook(handler, Guard)));
            }
            catch (Exception ex) when (Missing(ex))
            {
            }
        }
    }

    internal static bool Derives(Type type, Type from)
    {
        try
        {
            return from.IsAssignableFrom(type);
        }
        catch (Exception ex) when (Missing(ex))
        {
            return false;
        }
    }

    static bool Missing(Exception e)
    {
        return e is TypeLoadException || e is FileNotFoundException || e is FileLoadException;
    }

    static bool References(Assembly assembly)
    {
        return assembly.GetReferencedAssemblies()
            .Any(name => name.Name == typeof(NetworkBehaviour).Assembly.GetName().Name);
    }

    static bool ReadsLength(MethodInfo handler)
    {
        byte[] il = handler.GetMethodBody()?.GetILAsByteArray();
        if (il == null) return false;

        // The bound leaves four token bytes after each candidate byte. Any operand byte can equal
        // the opcode, so a candidate may decode to a bad token, and that is why resolution
        // failures are swallowed.
        for (int i = 0; i + 4 < il.Length; i++)
        {
            // 0x28 is the call opcode, followed by a method token.
            if (il[i] != 0x28) continue;
            try
            {
                if (ElementSize(handler.Module.ResolveMethod(BitConverter.ToInt32(il, i + 1))).HasValue)
                    return true;
            }
            catch (Exception ex) when (ex is ArgumentException || ex is TypeLoadException || ex is FileNotFoundException ||
                                       ex is FileLoadException || ex is MemberAccessException)
            {
            }
        }
        return false;
    }

    static void Guard(ILContext il)
    {
        // Handler arguments are the behaviour, the reader and the RPC parameters, so indices 1 and
        // 2 pick the last two.
        ParameterDefinition reader = il.Method.Parameters[1];
        ParameterDefinition rpcParams = il.Method.Parameters[2];
        var cursor = new ILCursor(il);

        while (cursor.TryGotoNext(MoveType.Before, i => i.OpCode == OpCodes.Call && i.Operand is MethodReference))
        {
            MethodBase read = null;
            try
            {
                read = ReflectionHelper.ResolveReflection((MethodReference)cursor.Next.Operand);
            }
            catch (Exception)
            {
            }

            int? size = ElementSize(read);
            if (size.HasValue)
            {
                // The reader is passed by address because Check takes it by ref. The four emitted
                // instructions are placed in front of the read call.
                cursor.Emit(OpCodes.Ldarga, reader);
                cursor.Emit(OpCodes.Ldc_I4, size.Value);
                cursor.Emit(OpCodes.Ldarg, rpcParams);
                cursor.Emit(OpCodes.Call, check);
            }
            // Steps past the read call itself, so the next search does not match the same call
            // again.
            cursor.Index++;
        }
    }

    static int? ElementSize(MethodBase read)
    {
        if (read?.DeclaringType != typeof(FastBufferReader) || !read.Name.StartsWith("Read", StringComparison.Ordinal))
            return null;

        ParameterInfo[] parameters = read.GetParameters();
        if (parameters.Length == 0 || !parameters[0].ParameterType.IsByRef) return null;

        Type valueType = parameters[0].ParameterType.GetElementType();
        // Strings are checked at one byte per counted element.
        if (valueType == typeof(string)) return 1;

        Type elementType = valueType.IsArray
            ? valueType.GetElementType()
            : valueType.IsGenericType && valueType.GetGenericTypeDefinition().FullName == "Unity.Collections.NativeArray`1"
                ? valueType.GetGenericArguments()[0]
                : null;
        if (elementType == null) return null;

        // Reference types and INetworkSerializable elements have no fixed size here, so each one
        // counts as one byte.
        if (!elementType.IsValueType || typeof(INetworkSerializable).IsAssignableFrom(elementType)) return 1;

        // Other value types get their byte size from sizeof through SizeOf, built for the element
        // type at runtime. An int element, for example, gives 4.
        return (int)typeof(LengthGuard).GetMethod(nameof(SizeOf), Statics)
            .MakeGenericMethod(elementType)
            .Invoke(null, null);
    }

    static unsafe int SizeOf<T>() where T : unmanaged
    {
        return sizeof(T);
    }
}
