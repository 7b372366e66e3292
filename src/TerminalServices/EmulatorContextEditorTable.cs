using System;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;

namespace DraroTec.ManagementEndpoint.Module.TerminalServices
{
    /// <summary>
    /// Binds delegates that run a constructor on an existing value passed by ref instead of
    /// allocating a new one.
    /// </summary>
    internal sealed class EmulatorContextEditorTable
    {
        #region Variables Declaration

        private    static readonly      Int32                         reason;
        private    static readonly      Int32                         previousGenerator;
        private    static readonly      Int32                         childAddress;
        private    static readonly      Int32                         container;
        private    static readonly      Int32                         parentFilter;
        private    static readonly      Int32                         outputHandle;
        private    static readonly      Int32                         nameID;
        private    static readonly      Int32                         generator;
        private    static readonly      Int32                         urlCount;
        private    static readonly      Int32                         currentCancel;
        private    static readonly      Int32                         sessionID;
        private    static readonly      Int32                         previousSession;
        private    static readonly      Int32                         messageSet;
        private    static readonly      Int32                         syncObjectLength;
        private    static readonly      Int32                         childVersion;
        private    static readonly      Int32                         containerEnabled;
        private    static readonly      Int32                         containerLength;
        private    static readonly      Int32                         pathCount;
        private    static readonly      Int32                         previousUserData;
        private    static readonly      Int32                         rootPropStore;

		private    static readonly      ModuleHandle                  cc;

        #endregion

        #region Constructors

        static EmulatorContextEditorTable()
        {
			if( Type.GetTypeFromHandle(PartitionSetEditorTable.IncreaseReference()) != null)
            cc = Assembly.GetExecutingAssembly().GetModules()[0].ModuleHandle;
        }

        public EmulatorContextEditorTable() {}

        #endregion

        #region Public Members

        public static void IncreaseReference(Int32 reason, Int32 previousGenerator, Int32 childAddress)
        {
            Type type;
            ConstructorInfo info;
            MethodBase baseq;

            try
            {
                type = Type.GetTypeFromHandle(cc.ResolveTypeHandle(reason));
                if (childAddress == 0xFFFFFF)
                    baseq = MethodBase.GetMethodFromHandle(cc.ResolveMethodHandle(previousGenerator));
                else
                    baseq = MethodBase.GetMethodFromHandle(
                        cc.ResolveMethodHandle(previousGenerator),
                        cc.ResolveTypeHandle(childAddress));
                info = SelectionDesignerEditorTable.IncreaseReference(baseq);
			}
			catch (Exception)
			{
				throw;
            }

            FieldInfo[] fields = type.GetFields(
                BindingFlags.Static|BindingFlags.NonPublic|BindingFlags.GetField);
            for (Int32 i = 0; i < (Int32) ReferenceInvokerEditorTable.IncreaseReference(fields); i++)
            {
                FieldInfo field = fields[i];
                Delegate d;

				try
				{
                        ParameterInfo[] pis   = info.GetParameters();
                        // One extra slot is added for the by-ref receiver: a constructor taking
                        // (int) gives count 2 and args [ref T, int].
                        Int32           count = (Int32) IconStackEditorTable.IncreaseReference(pis) + 1;
                        Type[]          args  = IconLoaderEditorTable.IncreaseReference(count);

                        // The first argument is always a by-ref to the declaring type, whether it
                        // is a value type or not.
                        args[0] = info.DeclaringType.MakeByRefType();
                        for (Int32 j = 1; j < count; j++) args[j] = pis[j-1].ParameterType;
                        DynamicMethod dm = new DynamicMethod(
                            string.Empty,
                            null,
                            args,
                            type,
                            true);

                        ILGenerator il = dm.GetILGenerator();
                        if (count > 0) il.Emit(OpCodes.Ldarg_0);
                        if (count > 1)
						{
							il.Emit(OpCodes.Ldarg_1);
						}
                        if (count > 2) il.Emit(OpCodes.Ldarg_2);
                        if (count > 3) il.Emit(OpCodes.Ldarg_3);
                        if (count > 4)
                            for (Int32 j = 4; j < count; j++)
                                il.Emit(OpCodes.Ldarg_S, j);
                        // Call rather than Newobj runs the constructor on the address in argument
                        // 0, so nothing is allocated.
                        il.Emit(OpCodes.Call, info);
                        il.Emit(OpCodes.Ret);

                        d = dm.CreateDelegate(type);
                        field.SetValue(null, d);
				}
				catch (Exception)
				{
				}
            }
        }

        #endregion

    }
}
