/*
 * Registers two type-keyed lookups with the WinRT ComWrappers support when the module loads, so
 * that a managed object crossing into WinRT can be given its COM interface entries and a runtime
 * class name. Only PhoneViewModel is recognised, and it is exposed as INotifyPropertyChanged. The
 * second namespace holds IWinRTExposedTypeDetails classes, each returning the interface entries
 * (an IID paired with a vtable pointer) for one XAML-related type or for App. Warnings 8305 and
 * 1591 are suppressed for the whole file and restored at its end.
 */
#pragma warning disable 8305
#pragma warning disable 1591
using System;
using System.Runtime.InteropServices;
using static System.Runtime.InteropServices.ComWrappers;

namespace WinRT.SelneVio_PhoneGenericHelpers
{
    static class GlobalVtableLookup
    {
        /// <summary>
        /// A module initializer runs before other code in this assembly uses its types, so both
        /// lookups are in place before any object is marshalled.
        /// </summary>
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void InitializeGlobalVtableLookup()
        {
            ComWrappersSupport.RegisterTypeComInterfaceEntriesLookup(LookupVtableEntries);
            ComWrappersSupport.RegisterTypeRuntimeClassNameLookup(LookupRuntimeClassName);            
        }

        /// <summary>
        /// Matches on the full type name string; any other type gets null, meaning no entries from
        /// this lookup.
        /// </summary>
        private static ComInterfaceEntry[] LookupVtableEntries(Type type)
        {
            if (type.ToString() == "SelneVio.Softphone.ViewModels.PhoneViewModel")
            {
                // A single entry pairs the INotifyPropertyChanged IID with the vtable that
                // forwards native calls to the managed implementation.
                return new ComInterfaceEntry[] { new ComInterfaceEntry { IID = ABI.System.ComponentModel.INotifyPropertyChangedMethods.IID, Vtable = ABI.System.ComponentModel.INotifyPropertyChangedMethods.AbiToProjectionVftablePtr } };
            }
            return null;        
        }

        private static string LookupRuntimeClassName(Type type)
        {
            // Uses the same string match as LookupVtableEntries, so renaming PhoneViewModel
            // requires changing both.
            if (type.ToString() == "SelneVio.Softphone.ViewModels.PhoneViewModel")
            {
                return "Microsoft.UI.Xaml.Data.INotifyPropertyChanged";
            }
            return null;        
        }
    }
}
namespace WinRT.SelneVio_PhoneVtableClasses
{
    /// <summary>
    /// Exposes the XAML type-info class through IXamlType.
    /// </summary>
    sealed class SelneVio_WinUISoftphone_SelneVio_WinUISoftphone_XamlTypeInfo_XamlSystemBaseTypeWinRTTypeDetails : IWinRTExposedTypeDetails
    {
        public ComWrappers.ComInterfaceEntry[] GetExposedInterfaces()
        {
            return new ComInterfaceEntry[] { new ComInterfaceEntry { IID = ABI.Microsoft.UI.Xaml.Markup.IXamlTypeMethods.IID, Vtable = ABI.Microsoft.UI.Xaml.Markup.IXamlTypeMethods.AbiToProjectionVftablePtr }, };
        }
    }
    /// <summary>
    /// Exposes the metadata provider through IXamlMetadataProvider.
    /// </summary>
    sealed class SelneVio_WinUISoftphone_SelneVio_WinUISoftphone_XamlTypeInfo_XamlMetaDataProviderWinRTTypeDetails : IWinRTExposedTypeDetails
    {
        public ComWrappers.ComInterfaceEntry[] GetExposedInterfaces()
        {
            return new ComInterfaceEntry[] { new ComInterfaceEntry { IID = ABI.Microsoft.UI.Xaml.Markup.IXamlMetadataProviderMethods.IID, Vtable = ABI.Microsoft.UI.Xaml.Markup.IXamlMetadataProviderMethods.AbiToProjectionVftablePtr }, };
        }
    }
    /// <summary>
    /// App exposes two interfaces: IApplicationOverrides, through which its OnLaunched override is
    /// reached, and IXamlMetadataProvider for XAML type resolution.
    /// </summary>
    sealed class SelneVio_WinUISoftphone_AppWinRTTypeDetails : IWinRTExposedTypeDetails
    {
        public ComWrappers.ComInterfaceEntry[] GetExposedInterfaces()
        {
            return new ComInterfaceEntry[] { new ComInterfaceEntry { IID = ABI.Microsoft.UI.Xaml.IApplicationOverridesMethods.IID, Vtable = ABI.Microsoft.UI.Xaml.IApplicationOverridesMethods.AbiToProjectionVftablePtr }, new ComInterfaceEntry { IID = ABI.Microsoft.UI.Xaml.Markup.IXamlMetadataProviderMethods.IID, Vtable = ABI.Microsoft.UI.Xaml.Markup.IXamlMetadataProviderMethods.AbiToProjectionVftablePtr }, };
        }
    }
    /// <summary>
    /// Exposes MainWindow's binding object through IComponentConnector.
    /// </summary>
    sealed class SelneVio_WinUISoftphone_MainWindow_MainWindow_obj1_BindingsWinRTTypeDetails : IWinRTExposedTypeDetails
    {
        public ComWrappers.ComInterfaceEntry[] GetExposedInterfaces()
        {
            return new ComInterfaceEntry[] { new ComInterfaceEntry { IID = ABI.Microsoft.UI.Xaml.Markup.IComponentConnectorMethods.IID, Vtable = ABI.Microsoft.UI.Xaml.Markup.IComponentConnectorMethods.AbiToProjectionVftablePtr }, };
        }
    }
    /// <summary>
    /// Exposes the XAML member-info class through IXamlMember.
    /// </summary>
    sealed class SelneVio_WinUISoftphone_SelneVio_WinUISoftphone_XamlTypeInfo_XamlMemberWinRTTypeDetails : IWinRTExposedTypeDetails
    {
        public ComWrappers.ComInterfaceEntry[] GetExposedInterfaces()
        {
            return new ComInterfaceEntry[] { new ComInterfaceEntry { IID = ABI.Microsoft.UI.Xaml.Markup.IXamlMemberMethods.IID, Vtable = ABI.Microsoft.UI.Xaml.Markup.IXamlMemberMethods.AbiToProjectionVftablePtr }, };
        }
    }
}
#pragma warning restore 1591
#pragma warning restore 8305
