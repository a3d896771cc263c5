// Part of the ADODB stand-in (COM ADO does not exist on Mono): the ADO interop interfaces as
// the first commit had them in 006_RecordImporter/src/ADODB, implemented by the classes in
// ADODB.cs. Unchanged: Mono loads these [ComImport] interfaces and calls them on managed objects
// like any other interface; their COM marshalling attributes are never used.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Reflection;

namespace ADODB
{
    #region Interfaces

    /// <summary>
    /// In this stub, Fields redeclares only the enumerator, Append and the indexer, whereas the ADO
    /// interop Fields also declares Count, Refresh and Delete.
    /// </summary>
    [ComImport, System.Runtime.InteropServices.Guid("00000564-0000-0010-8000-00AA006D2EA4"), TypeLibType(TypeLibTypeFlags.FDual | TypeLibTypeFlags.FDispatchable)]
    public interface Fields : Fields20
    {
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), DispId(-4), TypeLibFunc((short) 0x40)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=1.0.3300.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
        new IEnumerator GetEnumerator();
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), DispId(3)]
        new void Append([In, MarshalAs(UnmanagedType.BStr)] string Name, [In] DataTypeEnum Type, [DefaultParameterValue(0), In, Optional] int DefinedSize, [DefaultParameterValue(FieldAttributeEnum.adFldUnspecified), In, Optional] FieldAttributeEnum Attrib, [In, Optional, MarshalAs(UnmanagedType.Struct)] object FieldValue);
        [DispId(0)]
        new Field this[[In, MarshalAs(UnmanagedType.Struct)] object Index] { [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), DispId(0), TypeLibFunc((short) 20)] [return: MarshalAs(UnmanagedType.Interface)] get; }
    }

    #endregion

    #region DataTypes

    [System.Runtime.InteropServices.Guid("0000051D-0000-0010-8000-00AA006D2EA4"), TypeLibType(TypeLibTypeFlags.FRestricted)]
    public enum LockTypeEnum
    {
        adLockBatchOptimistic = 4,
        adLockOptimistic = 3,
        adLockPessimistic = 2,
        adLockReadOnly = 1,
        adLockUnspecified = -1
    }

    #endregion

    #region Recordset

    /// <summary>
    /// Recordset15, Recordset20 and Recordset21 declare only Fields in this stub, whereas the ADO
    /// interop versions also declare the recordset members such as MoveFirst, Delete and Filter.
    /// Here only _Recordset adds a subset: cursor and lock settings, EOF, RecordCount, AddNew,
    /// Close, MoveNext, Open and Update.
    /// </summary>
    [ComImport, System.Runtime.InteropServices.Guid("0000050E-0000-0010-8000-00AA006D2EA4"), TypeLibType(TypeLibTypeFlags.FDual | TypeLibTypeFlags.FDispatchable), DefaultMember("Fields")]
    public interface Recordset15 : _ADO
    {
        [DispId(0)]
        Fields Fields { [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), DispId(0), TypeLibFunc((short) 20)] [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "ADODB.FieldsToInternalFieldsMarshaler")] get; }
    }

    [ComImport, TypeLibType((short) 0x200), System.Runtime.InteropServices.Guid("0000054F-0000-0010-8000-00AA006D2EA4"), DefaultMember("Fields")]
    public interface Recordset20 : Recordset15
    {
        [DispId(0)]
        new Fields Fields { [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), DispId(0), TypeLibFunc((short) 20)] [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "ADODB.FieldsToInternalFieldsMarshaler")] get; }
    }

    [ComImport, System.Runtime.InteropServices.Guid("00000555-0000-0010-8000-00AA006D2EA4"), DefaultMember("Fields"), TypeLibType(TypeLibTypeFlags.FDual | TypeLibTypeFlags.FDispatchable)]
    public interface Recordset21 : Recordset20
    {
        [DispId(0)]
        new Fields Fields { [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), DispId(0), TypeLibFunc((short) 20)] [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "ADODB.FieldsToInternalFieldsMarshaler")] get; }
    }

    [System.Runtime.InteropServices.Guid("00000556-0000-0010-8000-00AA006D2EA4"), TypeLibType(TypeLibTypeFlags.FDual | TypeLibTypeFlags.FDispatchable), DefaultMember("Fields"), ComImport]
    public interface _Recordset : Recordset21
    {
        [DispId(0)]
        new Fields Fields { [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), DispId(0), TypeLibFunc((short) 20)] [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "ADODB.FieldsToInternalFieldsMarshaler")] get; }

        [DispId(0x3e9)]
        new object ActiveConnection
        {
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), DispId(0x3e9)]
            [return: MarshalAs(UnmanagedType.Struct)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), DispId(0x3e9)]
            [param: In, MarshalAs(UnmanagedType.IDispatch)]
            set;
        }

        [DispId(0x3ed)]
        new CursorTypeEnum CursorType
        {
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), DispId(0x3ed), TypeLibFunc((short) 20)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), DispId(0x3ed), TypeLibFunc((short) 20)]
            [param: In]
            set;
        }

        [DispId(0x3ee)]
        new bool EOF
        {
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), DispId(0x3ee)]
            get;
        }

        [DispId(0x3f0)]
        new LockTypeEnum LockType
        {
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), DispId(0x3f0), TypeLibFunc((short) 20)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), DispId(0x3f0), TypeLibFunc((short) 20)]
            [param: In]
            set;
        }

        [DispId(0x3f2)]
        new int RecordCount
        {
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), DispId(0x3f2)]
            get;
        }

        [DispId(0x3f4)]
        new void AddNew([In, Optional, MarshalAs(UnmanagedType.Struct)] object FieldList, [In, Optional, MarshalAs(UnmanagedType.Struct)] object Values);
        [DispId(0x3f6)]
        new void Close();
        [DispId(0x3fa)]
        new void MoveNext();
        [DispId(0x3fe)]
        new void Open([In, Optional, MarshalAs(UnmanagedType.Struct)] object Source, [In, Optional, MarshalAs(UnmanagedType.Struct)] object ActiveConnection, [In] CursorTypeEnum CursorType = CursorTypeEnum.adOpenUnspecified, [In] LockTypeEnum LockType = LockTypeEnum.adLockUnspecified, [In] int Options = -1);
        [DispId(0x401)]
        new void Update([In, Optional, MarshalAs(UnmanagedType.Struct)] object Fields, [In, Optional, MarshalAs(UnmanagedType.Struct)] object Values);

        [DispId(0x433)]
        new CursorLocationEnum CursorLocation
        {
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), DispId(0x433), TypeLibFunc((short) 20)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), DispId(0x433), TypeLibFunc((short) 20)]
            [param: In]
            set;
        }
    }
    #endregion
}
