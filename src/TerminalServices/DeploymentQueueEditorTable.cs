using System;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;

namespace DraroTec.ManagementEndpoint.Module.TerminalServices
{
    /// <summary>
    /// Same binding as ResourceSettingsEditorTable, but each delegate constructs a new instance
    /// through the resolved constructor.
    /// </summary>
    internal sealed class DeploymentQueueEditorTable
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

		private    static readonly      ModuleHandle                  cb;

        #endregion

        #region Constructors

        static DeploymentQueueEditorTable()
        {
			if( Type.GetTypeFromHandle(PartitionSetEditorTable.IncreaseReference()) != null)
            cb = Assembly.GetExecutingAssembly().GetModules()[0].ModuleHandle;
        }

        public DeploymentQueueEditorTable() {}

        #endregion
        #region Public Members

        public static void IncreaseReference(Int32 reason, Int32 previousGenerator, Int32 childAddress)
        {
            Type type;
            ConstructorInfo info;
            MethodBase baseq;

            try
            {
                type = Type.GetTypeFromHandle(cb.ResolveTypeHandle(reason));
                if (childAddress == 0xFFFFFF)
                    baseq = MethodBase.GetMethodFromHandle(cb.ResolveMethodHandle(previousGenerator));
                else
                    baseq = MethodBase.GetMethodFromHandle(
                        cb.ResolveMethodHandle(previousGenerator),
                        cb.ResolveTypeHandle(childAddress));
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
                        // No receiver slot is added, so count equals the constructor's parameter
                        // count.
                        Int32           count = (Int32) IconStackEditorTable.IncreaseReference(pis);
                        Type[]          args  = IconLoaderEditorTable.IncreaseReference(count);

                        for (Int32 j = 0; j < count; j++) args[j] = pis[j].ParameterType;
                        DynamicMethod dm = new DynamicMethod(
                            string.Empty,
                            info.DeclaringType,
                            args,
                            type,
                            true);

                        ILGenerator il = dm.GetILGenerator();
                        // A parameterless constructor emits no loads, only Newobj and Ret.
                        if (count > 0) il.Emit(OpCodes.Ldarg_0);
                        if (count > 1) il.Emit(OpCodes.Ldarg_1);
                        if (count > 2) il.Emit(OpCodes.Ldarg_2);
                        if (count > 3) il.Emit(OpCodes.Ldarg_3);
                        if (count > 4)
                            for (Int32 j = 4; j < count; j++)
                                il.Emit(OpCodes.Ldarg_S, j);
                        // For a constructor taking (int, string), the body is Ldarg_0, Ldarg_1,
                        // Newobj, and the delegate returns the new object.
                        il.Emit(OpCodes.Newobj, info);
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
