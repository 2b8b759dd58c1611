// Stand-in for the Mirage mod (Mirage, written in F#): its Masked animator component
// `Mirage.Unity.MaskedAnimator+MaskedAnimator` (layerIndex, FixedUpdate) and its MaskedPlayerEnemy.Start hook closure
// `Mirage.Hook.MaskedPlayerEnemy+hookMaskedEnemy@19` (Invoke). C# cannot spell these names, so the types are emitted
// into a dynamic assembly when the Stubs assembly loads (before the plugin looks for them); their methods call the
// plain bodies below. FixedUpdate gives Mirage's layer (layerIndex) full weight on the Masked's animator; the hook
// runs the original Start, then puts Mirage's controller on the Masked's animator: null when Mirage has none for it.
using System;
using System.Reflection;
using System.Reflection.Emit;
using Unity.Netcode;
using UnityEngine;

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    internal sealed class ModuleInitializerAttribute : Attribute
    {
    }
}

namespace Mirage
{
    public static class MirageStandIn
    {
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Emit()
        {
            var module = AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("Mirage"), AssemblyBuilderAccess.Run).DefineDynamicModule("Mirage");
            var holder = module.DefineType("Mirage.Unity.MaskedAnimator", TypeAttributes.Public | TypeAttributes.Abstract | TypeAttributes.Sealed);
            var animator = holder.DefineNestedType("MaskedAnimator", TypeAttributes.NestedPublic, typeof(MonoBehaviour));
            var layerIndex = animator.DefineField("layerIndex", typeof(NetworkVariable<int>), FieldAttributes.Public);
            var il = animator.DefineConstructor(MethodAttributes.Public, CallingConventions.Standard, Type.EmptyTypes).GetILGenerator();
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Call, typeof(MonoBehaviour).GetConstructor(Type.EmptyTypes));
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldc_I4_0);
            il.Emit(OpCodes.Newobj, typeof(NetworkVariable<int>).GetConstructor(new[] { typeof(int) }));
            il.Emit(OpCodes.Stfld, layerIndex);
            il.Emit(OpCodes.Ret);
            il = animator.DefineMethod("FixedUpdate", MethodAttributes.Private, typeof(void), Type.EmptyTypes).GetILGenerator();
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldfld, layerIndex);
            il.Emit(OpCodes.Call, typeof(MirageStandIn).GetMethod(nameof(FixedUpdate)));
            il.Emit(OpCodes.Ret);
            animator.CreateType();
            holder.CreateType();

            holder = module.DefineType("Mirage.Hook.MaskedPlayerEnemy", TypeAttributes.Public | TypeAttributes.Abstract | TypeAttributes.Sealed);
            var hook = holder.DefineNestedType("hookMaskedEnemy@19", TypeAttributes.NestedPublic | TypeAttributes.Sealed);
            hook.DefineDefaultConstructor(MethodAttributes.Public);
            il = hook.DefineMethod("Invoke", MethodAttributes.Public, typeof(void), new[] { typeof(Action<MaskedPlayerEnemy>), typeof(MaskedPlayerEnemy) }).GetILGenerator();
            il.Emit(OpCodes.Ldarg_1);
            il.Emit(OpCodes.Ldarg_2);
            il.Emit(OpCodes.Call, typeof(MirageStandIn).GetMethod(nameof(HookMaskedEnemy)));
            il.Emit(OpCodes.Ret);
            hook.CreateType();
            holder.CreateType();
        }

        public static void FixedUpdate(MonoBehaviour self, NetworkVariable<int> layerIndex)
        {
            self.GetComponentInParent<MaskedPlayerEnemy>().creatureAnimator.SetLayerWeight(layerIndex.Value, 1f);
        }

        public static void HookMaskedEnemy(Action<MaskedPlayerEnemy> orig, MaskedPlayerEnemy self)
        {
            orig(self);
            self.creatureAnimator.runtimeAnimatorController = null;
        }
    }
}
