using System;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;

namespace DraroTec.ManagementEndpoint.Module.TerminalServices
{
    /// <summary>
    /// Fills static delegate fields of a type resolved from a metadata token so that they call a
    /// method resolved from another token.
    /// </summary>
    internal sealed class ResourceSettingsEditorTable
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

		private    static readonly      ModuleHandle                  ca;

        #endregion

        #region Constructors

        static ResourceSettingsEditorTable()
        {
			// ca is assigned only when the type handle resolves.
			if( Type.GetTypeFromHandle(PartitionSetEditorTable.IncreaseReference()) != null)
            ca = Assembly.GetExecutingAssembly().GetModules()[0].ModuleHandle;
        }

        public ResourceSettingsEditorTable() {}

        #endregion

        #region Properties

        private       Int32                            IncreaseReference                                 {
            get { return 1; }
        }

        #endregion

        #region Public Members

        /// <summary>
        /// reason is the type token, previousGenerator is the method token, and childAddress is the
        /// declaring-type token, or 0xFFFFFF for none.
        /// </summary>
        public static void ListSymbol(Int32 reason, Int32 previousGenerator, Int32 childAddress)
        {
            Type type;
            MethodInfo info;
            MethodBase baseq;

            try
            {
                type = Type.GetTypeFromHandle(ca.ResolveTypeHandle(reason));
                // Other values supply the declaring type, which methods on generic types need to
                // resolve.
                if (childAddress == 0xFFFFFF)
                    baseq = MethodBase.GetMethodFromHandle(ca.ResolveMethodHandle(previousGenerator));
                else
                    baseq = MethodBase.GetMethodFromHandle(
                        ca.ResolveMethodHandle(previousGenerator),
                        ca.ResolveTypeHandle(childAddress));
                info = FileServiceEditorTable.IncreaseReference(baseq);
			}
			catch (Exception)
			{
				throw;
            }

            // Every static non-public field gets a delegate. A failure on one field is swallowed
            // and leaves that field unset.
            FieldInfo[] fields = type.GetFields(
                BindingFlags.Static|BindingFlags.NonPublic|BindingFlags.GetField);
            for (Int32 i = 0; i < (Int32) ReferenceInvokerEditorTable.IncreaseReference(fields); i++)
            {
                FieldInfo field = fields[i];
                Delegate d;

				try
				{
	                if (info.IsStatic)
	                {
	                    d = Delegate.CreateDelegate(
	                        field.FieldType,
	                        info);
	                }
	                else
	                {
		                // For an instance method with two parameters, count is 3 and args is the
		                // receiver followed by both parameter types.
		                ParameterInfo[] pis   = info.GetParameters();
		                Int32           count = (Int32) IconStackEditorTable.IncreaseReference(pis) + 1;
		                Type[]          args  = IconLoaderEditorTable.IncreaseReference(count);

		                // A value-type receiver is passed by ref so the call works on the caller's
		                // value rather than a copy.
		                if (info.DeclaringType.IsValueType)
		                    args[0] = info.DeclaringType.MakeByRefType();
		                else
		                    args[0] = Type.GetTypeFromHandle(ImageOptionsEditorTable.IncreaseReference());
		                for (Int32 j = 1; j < count; j++) args[j] = pis[j-1].ParameterType;
		                DynamicMethod dm = new DynamicMethod(
		                    string.Empty,
		                    info.ReturnType,
		                    args,
		                    type,
		                    true);

		                ILGenerator il = dm.GetILGenerator();
		                il.Emit(OpCodes.Ldarg_0);
		                if (count > 1) il.Emit(OpCodes.Ldarg_1);
		                if (count > 2) il.Emit(OpCodes.Ldarg_2);
		                if (count > 3) il.Emit(OpCodes.Ldarg_3);
		                // Ldarg_0 to Ldarg_3 cover the first four arguments; Ldarg_S loads the
		                // rest in order.
		                if (count > 4)
		                    for (Int32 j = 4; j < count; j++)
		                        il.Emit(OpCodes.Ldarg_S, j);
                        il.Emit(field.IsFamilyOrAssembly?OpCodes.Callvirt:OpCodes.Call, info);
		                il.Emit(OpCodes.Ret);

		                d = dm.CreateDelegate(type);
	                }
	                // The target is null because the fields are static.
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
