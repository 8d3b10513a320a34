/*
 * Runs a TWAIN scanning session on Windows. It opens the data source manager and a source,
 * negotiates capabilities, acquires pages through native, memory or file transfers, and exposes
 * the source's own file-system operations. Three flags record how far the session has progressed:
 * sourceManagerOpen, sourceOpen and sourceEnabled. Calls must follow the order open manager, open
 * source, enable, pump events, disable, close source, close manager, and each step checks the flag
 * of the step before it. An acquisition sets capabilities and enables the source. ProcessEvents
 * then feeds window messages to the manager until the source signals a ready transfer, and
 * TransferPages pulls each pending image through TransferImage while raising BeforePage and
 * AfterPage. Every native return code passes through CheckReturnCode. It asks the source for a
 * status condition and raises an ImGearException only when a nonzero condition or an unreadable
 * status comes back.
 */
using System;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;

using ImageGear.Core;
using ImageGear.Formats;
using TwainEnums = App.FixedPoint;
using TwainArgs = NativeStructs;
using TwainStrings = App.Text;


namespace ImageGear.TWAIN
{
    /// <summary>
    /// Each instance owns at most one manager connection and one open source. A finalizer and
    /// Dispose undo the session layers in reverse order, so an instance that is dropped while still
    /// scanning is closed down as far as the flags allow.
    /// </summary>
    public sealed class ImGearTWAIN : IDisposable
    {
        /// <summary>
        /// These are the error codes handed to ImGearException.ThrowError. TwainCancelledError
        /// marks a cancel from the user or the source. TwainAbortedError is raised by ProcessEvents
        /// after a BeforePage or AfterPage handler stopped scanning. The other codes cover
        /// licensing, bad arguments and general TWAIN failures.
        /// </summary>
        private const ImGearErrorCodes LicenseError = (ImGearErrorCodes)1;
        private const ImGearErrorCodes InvalidParameterError = (ImGearErrorCodes)3;
        private const ImGearErrorCodes TwainError = (ImGearErrorCodes)29;
        private const ImGearErrorCodes TwainCancelledError = (ImGearErrorCodes)30;
        private const ImGearErrorCodes TwainAbortedError = (ImGearErrorCodes)31;

        /// <summary>
        /// These format values are what ToTwainFileType and ToImGearFormat translate between.
        /// FormatUnknown in scanFileSettings means no file target was set by AcquireToFile.
        /// </summary>
        private const ImGearFormats FormatUnknown = (ImGearFormats)0;
        private const ImGearFormats FormatBmp = (ImGearFormats)1;
        private const ImGearFormats FormatPng = (ImGearFormats)14;
        private const ImGearFormats FormatTiff = (ImGearFormats)20;
        private const ImGearFormats FormatJpeg = (ImGearFormats)46;

        /// <summary>
        /// BuildFileName checks a format against this list. For a listed format whose pages are not
        /// saved separately, every page keeps the same base file name instead of getting a
        /// page-numbered one.
        /// </summary>
        private static readonly ImGearFormats[] MultiPageFormats =
        {
            FormatTiff, (ImGearFormats)5, (ImGearFormats)4, (ImGearFormats)47, (ImGearFormats)11, (ImGearFormats)13, (ImGearFormats)15
        };

        /// <summary>
        /// Passed as the saving mode to SavePageToImageStream when AcquireToFile writes each
        /// acquired page.
        /// </summary>
        private const ImGearSavingModes PageSavingMode = (ImGearSavingModes)1;

        /// <summary>
        /// GetColorSpace picks one of these from the source's pixel type. Both black-and-white and
        /// palette pixels map to ColorSpaceIndexed.
        /// </summary>
        private const ImGearColorSpaceIDs ColorSpaceDefault = (ImGearColorSpaceIDs)0;
        private const ImGearColorSpaceIDs ColorSpaceRgb = (ImGearColorSpaceIDs)1;
        private const ImGearColorSpaceIDs ColorSpaceGray = (ImGearColorSpaceIDs)2;
        private const ImGearColorSpaceIDs ColorSpaceIndexed = (ImGearColorSpaceIDs)3;
        private const ImGearColorSpaceIDs ColorSpaceCieXyz = (ImGearColorSpaceIDs)6;
        private const ImGearColorSpaceIDs ColorSpaceCmy = (ImGearColorSpaceIDs)8;
        private const ImGearColorSpaceIDs ColorSpaceCmyk = (ImGearColorSpaceIDs)9;
        private const ImGearColorSpaceIDs ColorSpaceYuv = (ImGearColorSpaceIDs)11;

        /// <summary>
        /// GetResolution stores one of these on each page. Pixel units map to None, centimetres
        /// keep Centimeter, and inches, twips, picas and points are all converted to Inch.
        /// </summary>
        private const ImGearResolutionUnits ResolutionUnitsNone = (ImGearResolutionUnits)0;
        private const ImGearResolutionUnits ResolutionUnitsInch = (ImGearResolutionUnits)2;
        private const ImGearResolutionUnits ResolutionUnitsCentimeter = (ImGearResolutionUnits)3;

        /// <summary>
        /// Only the DriverVersion properties read this path, to look up the file version of the
        /// manager library.
        /// </summary>
        private readonly string twainDriverPath;
        /// <summary>
        /// These flags mirror the TWAIN session layers. Open and close methods throw when a flag is
        /// in the wrong state, Dispose uses them to decide which teardown steps to run, and
        /// ProcessEvents keeps pumping messages only while sourceEnabled is true.
        /// </summary>
        private bool sourceManagerOpen;
        private bool sourceOpen;
        private bool sourceEnabled;
        /// <summary>
        /// ResetPendingTransfers sets this flag when a page event handler stops scanning.
        /// ProcessEvents clears it after its loop and raises TwainAbortedError, so the caller
        /// learns the acquisition ended early.
        /// </summary>
        private bool transferCancelled;
        private bool disposed;

        /// <summary>
        /// Every DsmEntry import binds to ordinal 1 of the same library, the single manager entry
        /// point. The overloads differ only in how the data argument is marshalled by reference.
        /// This overload and DsmEntryIdentity pass IntPtr.Zero as destination for calls addressed
        /// to the manager itself rather than to a source.
        /// </summary>
        [DllImport("TWAIN_32.dll", EntryPoint = "#1")]
        private static extern TwainEnums.ReturnCode DsmEntryParent(ref TwainStructs.IdentityData origin, IntPtr destination, TwainEnums.DataGroup group, TwainEnums.DataArgType dataArgType, TwainEnums.MessageId message, ref IntPtr data);
        /// <summary>
        /// Used for the manager-level identity messages. Through this one call the manager
        /// enumerates sources, returns the default, shows the selection dialog, and opens or closes
        /// a source, writing its answer back into the identity passed by reference.
        /// </summary>
        [DllImport("TWAIN_32.dll", EntryPoint = "#1")]
        private static extern TwainEnums.ReturnCode DsmEntryIdentity(ref TwainStructs.IdentityData origin, IntPtr destination, TwainEnums.DataGroup group, TwainEnums.DataArgType dataArgType, TwainEnums.MessageId message, ref TwainStructs.IdentityData data);
        [DllImport("TWAIN_32.dll", EntryPoint = "#1")]
        private static extern TwainEnums.ReturnCode DsmEntryStatus(ref TwainStructs.IdentityData origin, ref TwainStructs.IdentityData destination, TwainEnums.DataGroup group, TwainEnums.DataArgType dataArgType, TwainEnums.MessageId message, ref TwainStructs.StatusData data);
        [DllImport("TWAIN_32.dll", EntryPoint = "#1")]
        private static extern TwainEnums.ReturnCode DsmEntryUserInterface(ref TwainStructs.IdentityData origin, ref TwainStructs.IdentityData destination, TwainEnums.DataGroup group, TwainEnums.DataArgType dataArgType, TwainEnums.MessageId message, ref TwainStructs.UserInterfaceData data);
        /// <summary>
        /// Unlike the other overloads, this one takes an ImGearMessages value as its message. That
        /// lets GetCapability and SetCapability forward the caller's GET, GETCURRENT, SET or RESET
        /// choice without converting it.
        /// </summary>
        [DllImport("TWAIN_32.dll", EntryPoint = "#1")]
        private static extern TwainEnums.ReturnCode DsmEntryCapability(ref TwainStructs.IdentityData origin, ref TwainStructs.IdentityData destination, TwainEnums.DataGroup group, TwainEnums.DataArgType dataArgType, ImGearMessages message, ref TwainEnums.CapabilityBlock data);
        [DllImport("TWAIN_32.dll", EntryPoint = "#1")]
        private static extern TwainEnums.ReturnCode DsmEntryImageInfo(ref TwainStructs.IdentityData origin, ref TwainStructs.IdentityData destination, TwainEnums.DataGroup group, TwainEnums.DataArgType dataArgType, TwainEnums.MessageId message, ref TwainArgs.ImageInfoData data);
        [DllImport("TWAIN_32.dll", EntryPoint = "#1")]
        private static extern TwainEnums.ReturnCode DsmEntryImageLayout(ref TwainStructs.IdentityData origin, ref TwainStructs.IdentityData destination, TwainEnums.DataGroup group, TwainEnums.DataArgType dataArgType, TwainEnums.MessageId message, ref TwainStructs.ImageLayoutData data);
        [DllImport("TWAIN_32.dll", EntryPoint = "#1")]
        private static extern TwainEnums.ReturnCode DsmEntryFileSystem(ref TwainStructs.IdentityData origin, ref TwainStructs.IdentityData destination, TwainEnums.DataGroup group, TwainEnums.DataArgType dataArgType, TwainEnums.MessageId message, ref TwainArgs.FileInfoData data);
        [DllImport("TWAIN_32.dll", EntryPoint = "#1")]
        private static extern TwainEnums.ReturnCode DsmEntrySetupFileXfer(ref TwainStructs.IdentityData origin, ref TwainStructs.IdentityData destination, TwainEnums.DataGroup group, TwainEnums.DataArgType dataArgType, TwainEnums.MessageId message, ref TwainArgs.FileSpecification data);
        [DllImport("TWAIN_32.dll", EntryPoint = "#1")]
        private static extern TwainEnums.ReturnCode DsmEntrySetupMemXfer(ref TwainStructs.IdentityData origin, ref TwainStructs.IdentityData destination, TwainEnums.DataGroup group, TwainEnums.DataArgType dataArgType, TwainEnums.MessageId message, ref TwainArgs.SetupMemXferData data);
        [DllImport("TWAIN_32.dll", EntryPoint = "#1")]
        private static extern TwainEnums.ReturnCode DsmEntryPalette(ref TwainStructs.IdentityData origin, ref TwainStructs.IdentityData destination, TwainEnums.DataGroup group, TwainEnums.DataArgType dataArgType, TwainEnums.MessageId message, ref TwainArgs.ColorPalette data);
        [DllImport("TWAIN_32.dll", EntryPoint = "#1")]
        private static extern TwainEnums.ReturnCode DsmEntryImageMemXfer(ref TwainStructs.IdentityData origin, ref TwainStructs.IdentityData destination, TwainEnums.DataGroup group, TwainEnums.DataArgType dataArgType, TwainEnums.MessageId message, ref TwainArgs.ImageMemXferData data);
        [DllImport("TWAIN_32.dll", EntryPoint = "#1")]
        private static extern TwainEnums.ReturnCode DsmEntryPendingXfers(ref TwainStructs.IdentityData origin, ref TwainStructs.IdentityData destination, TwainEnums.DataGroup group, TwainEnums.DataArgType dataArgType, TwainEnums.MessageId message, ref TwainArgs.PendingXfersData data);
        [DllImport("TWAIN_32.dll", EntryPoint = "#1")]
        private static extern TwainEnums.ReturnCode DsmEntryEvent(ref TwainStructs.IdentityData origin, ref TwainStructs.IdentityData destination, TwainEnums.DataGroup group, TwainEnums.DataArgType dataArgType, TwainEnums.MessageId message, ref TwainArgs.EventMessage data);
        [DllImport("TWAIN_32.dll", EntryPoint = "#1")]
        private static extern TwainEnums.ReturnCode DsmEntryNativeXfer(ref TwainStructs.IdentityData origin, ref TwainStructs.IdentityData destination, TwainEnums.DataGroup group, TwainEnums.DataArgType dataArgType, TwainEnums.MessageId message, ref IntPtr data);
        [DllImport("TWAIN_32.dll", EntryPoint = "#1")]
        private static extern TwainEnums.ReturnCode DsmEntryCustomData(ref TwainStructs.IdentityData origin, ref TwainStructs.IdentityData destination, TwainEnums.DataGroup group, TwainEnums.DataArgType dataArgType, TwainEnums.MessageId message, ref TwainStrings.CustomDsDataInfo data);

        /// <summary>
        /// These global-memory calls reach the bytes behind handles the source hands back, for
        /// native image transfers and custom source data. They also fill the buffer passed with
        /// custom data.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "GlobalLock")]
        private static extern IntPtr GlobalLock(IntPtr handle);
        [DllImport("kernel32.dll", EntryPoint = "GlobalUnlock")]
        private static extern bool GlobalUnlock(IntPtr handle);
        [DllImport("kernel32.dll", EntryPoint = "GlobalSize")]
        private static extern int GlobalSize(IntPtr handle);
        /// <summary>
        /// The message functions take a raw pointer rather than a managed struct. ProcessEvents
        /// allocates one unmanaged block and passes it both to them and, as the event record, to
        /// the manager.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetMessage")]
        private static extern int GetMessage(IntPtr message, IntPtr windowHandle, uint filterMin, uint filterMax);
        [DllImport("user32.dll", EntryPoint = "DispatchMessage")]
        private static extern int DispatchMessage(IntPtr message);
        [DllImport("user32.dll", EntryPoint = "TranslateMessage")]
        private static extern int TranslateMessage(IntPtr message);

        /// <summary>
        /// OpenSourceManager fills this identity. The manager assigns its Id, and every later call
        /// passes the identity by reference as the origin.
        /// </summary>
        private TwainStructs.IdentityData appIdentity = default(TwainStructs.IdentityData);
        /// <summary>
        /// The source-selection methods fill this identity, and every call aimed at the open source
        /// passes it as the destination. CloseDataSource zeroes its Id again.
        /// </summary>
        private TwainStructs.IdentityData sourceIdentity = default(TwainStructs.IdentityData);
        /// <summary>
        /// Kept as a field so that DisableSource sends the same structure that enabling used.
        /// EnableSourceUIOnly reuses whatever ShowUI value a previous EnableSource left in it.
        /// </summary>
        private TwainStructs.UserInterfaceData userInterface = default(TwainStructs.UserInterfaceData);
        private IntPtr windowHandle = IntPtr.Zero;
        /// <summary>
        /// This flag decides whether acquisitions show the source's own dialog. It also decides
        /// whether OpenSource with an empty name asks the user to pick a source or silently takes
        /// the default.
        /// </summary>
        private bool useUI = true;
        private string applicationName = TwainStrings.EnumFieldNames.GetString(1958999606);
        /// <summary>
        /// Base name for file transfers that were not started by AcquireToFile. TransferImage
        /// passes it to BuildFileName together with the source's current file format.
        /// </summary>
        private string imageFileName = Path.GetTempPath();
        private string audioFileName = Path.GetTempPath();
        /// <summary>
        /// Only AcquireToFile fills these settings, and its finally block always resets them.
        /// TransferImage and BuildFileName read them to name file transfers during that call.
        /// </summary>
        private ScanFileSettings scanFileSettings = default(ScanFileSettings);

        /// <summary>
        /// BeforePage fires before each transfer with the 1-based page number and can cancel before
        /// any data moves. AfterPage fires after the transfer is ended, with the remaining count
        /// (-1 when the source reports it as 65535) and the page.
        /// </summary>
        public event ImGearTWAINBeforePageEventHandler BeforePage;
        public event ImGearTWAINAfterPageEventHandler AfterPage;

        /// <summary>
        /// Registration has to come before the licence check, and an unlicensed build raises
        /// LicenseError before any TWAIN state exists. The driver path is built from an environment
        /// variable plus a fixed suffix, with a fixed fallback when reading the environment is
        /// denied.
        /// </summary>
        public ImGearTWAIN()
        {
            ImGearLicense.RegisterComponent(CoreIO.LicenseComponent.Twain, 10);
            bool licensed = ImGearLicense.IsComponentLicensed();
            if (!licensed)
            {
                ImGearException.ThrowError(LicenseError, TwainStrings.ValueFieldNames.GetString(1958999607));
            }
            try
            {
                // A missing variable makes GetEnvironmentVariable return null, and null
                // concatenates as empty, so the path then is just the suffix.
                twainDriverPath = Environment.GetEnvironmentVariable(TwainStrings.EnumFieldNames.GetString(1958999605)) + TwainStrings.StringResolver.GetString(1958999563);
            }
            catch (System.Security.SecurityException)
            {
                twainDriverPath = TwainStrings.ValueFieldNames.GetString(1958999563);
            }
            // An empty FileName, rather than null, is what TransferImage tests to choose between
            // the AcquireToFile target and imageFileName. The settings therefore start out empty
            // instead of as the struct's default null.
            scanFileSettings.FileName = string.Empty;
            scanFileSettings.FileFormat = FormatUnknown;
            scanFileSettings.MultiPageScan = false;
        }

        /// <summary>
        /// Dispose(bool) does not branch on its argument, so the finalizer also sends the TWAIN
        /// disable and close messages.
        /// </summary>
        ~ImGearTWAIN()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Teardown runs in reverse session order: disable, close the source, close the manager.
        /// This order is required because CloseSourceManager refuses while a source is open. Each
        /// step swallows its own exception so that the later steps still get their chance.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (sourceEnabled)
                {
                    try
                    {
                        DisableSource();
                    }
                    catch
                    {
                    }
                }
                if (sourceOpen)
                {
                    try
                    {
                        CloseDataSource();
                    }
                    catch
                    {
                    }
                }
                if (sourceManagerOpen)
                {
                    try
                    {
                        CloseSourceManager();
                    }
                    catch
                    {
                    }
                }
            }
            // Set even when a step failed, so a second Dispose or the finalizer never retries the
            // TWAIN calls.
            disposed = true;
        }

        /// <summary>
        /// Copied into appIdentity.ProductName only inside OpenSourceManager, so a change made
        /// after the manager is open takes effect on the next open.
        /// </summary>
        public string ApplicationName
        {
            get { return applicationName; }
            set { applicationName = value; }
        }

        /// <summary>
        /// Sent as the parent for OPENDSM, by reference so the manager may write to it, and as
        /// hParent whenever the source is enabled. The zero default passes no parent window.
        /// </summary>
        public IntPtr WindowHandle
        {
            get { return windowHandle; }
            set { windowHandle = value; }
        }

        public string ImageFileName
        {
            get { return imageFileName; }
            set { imageFileName = value; }
        }

        public string AudioFileName
        {
            get { return audioFileName; }
            set { audioFileName = value; }
        }

        /// <summary>
        /// Each version property reads the file's version info afresh on every access. Nothing is
        /// cached, and a missing file surfaces as the exception GetVersionInfo throws.
        /// </summary>
        public int DriverVersionMajor
        {
            get
            {
                return System.Diagnostics.FileVersionInfo.GetVersionInfo(twainDriverPath).FileMajorPart;
            }
        }

        public int DriverVersionMinor
        {
            get
            {
                return System.Diagnostics.FileVersionInfo.GetVersionInfo(twainDriverPath).FileMinorPart;
            }
        }

        public int DriverVersionBuild
        {
            get
            {
                return System.Diagnostics.FileVersionInfo.GetVersionInfo(twainDriverPath).FileBuildPart;
            }
        }

        public bool UseUI
        {
            get { return useUI; }
            set { useUI = value; }
        }

        /// <summary>
        /// Lists the product names of all installed sources and marks which one is the default. The
        /// manager is opened only for the length of this call when no session is open, and an
        /// existing session is used as it is. For sources A, B (the default) and C, Entries becomes
        /// A, B, C and DefaultIndexValue becomes 1.
        /// </summary>
        public ImGearDataSources DataSources
        {
            get
            {
                ImGearDataSources dataSources = new ImGearDataSources();
                // Remembering whether the manager was already open lets the finally block close
                // only what this getter itself opened.
                bool managerWasOpen = sourceManagerOpen;
                try
                {
                    if (!managerWasOpen)
                    {
                        OpenSourceManager();
                    }
                    TwainStructs.IdentityData identity = default(TwainStructs.IdentityData);
                    // The Id is zeroed before each identity message, and the manager overwrites
                    // the whole struct with the next source's identity.
                    identity.Id = 0u;
                    TwainEnums.ReturnCode returnCode = DsmEntryIdentity(ref appIdentity, IntPtr.Zero, TwainEnums.DataGroup.CONTROL, TwainEnums.DataArgType.IDENTITY, TwainEnums.MessageId.GETDEFAULT, ref identity);
                    CheckReturnCode(returnCode, TwainStrings.ValueFieldNames.GetString(1958999592), 0, 0);
                    // The default name is fetched first so that each enumerated entry can be
                    // compared with it. When several sources share that name, the last match wins
                    // DefaultIndexValue.
                    string defaultName = identity.ProductName;
                    identity.Id = 0u;
                    returnCode = DsmEntryIdentity(ref appIdentity, IntPtr.Zero, TwainEnums.DataGroup.CONTROL, TwainEnums.DataArgType.IDENTITY, TwainEnums.MessageId.GETFIRST, ref identity);
                    CheckReturnCode(returnCode, TwainStrings.StringResolver.GetString(1958999594), 0, 0);
                    int index = dataSources.Entries.Add(identity.ProductName);
                    if (defaultName == identity.ProductName)
                    {
                        dataSources.DefaultIndexValue = index;
                    }
                    while (true)
                    {
                        identity.Id = 0u;
                        returnCode = DsmEntryIdentity(ref appIdentity, IntPtr.Zero, TwainEnums.DataGroup.CONTROL, TwainEnums.DataArgType.IDENTITY, TwainEnums.MessageId.GETNEXT, ref identity);
                        // ENDOFLIST is tested before CheckReturnCode because it is not SUCCESS,
                        // and the normal end of the list would otherwise go down the error path.
                        if (returnCode == TwainEnums.ReturnCode.ENDOFLIST)
                        {
                            break;
                        }
                        CheckReturnCode(returnCode, TwainStrings.StringResolver.GetString(1958999593), 0, 0);
                        index = dataSources.Entries.Add(identity.ProductName);
                        if (defaultName == identity.ProductName)
                        {
                            dataSources.DefaultIndexValue = index;
                        }
                    }
                }
                finally
                {
                    // A session opened earlier by OpenSource is left untouched here, since
                    // managerWasOpen was true for it.
                    if (!managerWasOpen)
                    {
                        CloseSourceManager();
                    }
                }
                return dataSources;
            }
        }

        /// <summary>
        /// Selects a source and opens it. A non-empty name picks the source whose ProductName
        /// matches exactly. An empty name shows the user dialog or takes the default, depending on
        /// UseUI. Null is not empty, so it goes down the by-name path.
        /// </summary>
        public void OpenSource(string sourceName)
        {
            try
            {
                // OpenSourceManager throws when the manager is already open, so OpenSource cannot
                // be called twice without a CloseSource in between.
                OpenSourceManager();
                if (sourceName != string.Empty)
                {
                    SelectSourceByName(sourceName);
                }
                else if (useUI)
                {
                    SelectSourceByUser();
                }
                else
                {
                    SelectDefaultSource();
                }
                OpenDataSource();
            }
            catch (Exception ex)
            {
                try
                {
                    // Closing the manager works here because OpenDataSource sets sourceOpen only
                    // after OPENDS succeeds, so CloseSourceManager's open-source check passes. A
                    // failure of that close is swallowed so the original exception is the one
                    // rethrown.
                    if (sourceManagerOpen)
                    {
                        CloseSourceManager();
                    }
                }
                catch
                {
                }
                throw ex;
            }
        }

        /// <summary>
        /// The source must close first because CloseSourceManager throws while sourceOpen is still
        /// true.
        /// </summary>
        public void CloseSource()
        {
            CloseDataSource();
            CloseSourceManager();
        }

        /// <summary>
        /// Asks the source for a capability and wraps the returned container in the class that
        /// matches its type. The caller chooses which form to get through the message, for example
        /// GET or GETCURRENT.
        /// </summary>
        public ImGearCap GetCapability(ImGearCapabilities id, ImGearMessages message)
        {
            ImGearCap capability = null;
            TwainEnums.CapabilityBlock block = default(TwainEnums.CapabilityBlock);
            block.Cap = (ushort)id;
            // ConType starts as 65535 and hContainer as zero. The switch below reads whatever
            // container type the source wrote back, and the chosen wrapper is built from the block
            // holding the source's container handle.
            block.ConType = 65535;
            block.hContainer = IntPtr.Zero;
            TwainEnums.ReturnCode returnCode = DsmEntryCapability(ref appIdentity, ref sourceIdentity, TwainEnums.DataGroup.CONTROL, TwainEnums.DataArgType.CAPABILITY, message, ref block);
            CheckReturnCode(returnCode, TwainStrings.StringResolver.GetString(1958999592), (int)id, (int)message);
            // Array, enumeration, one-value and range are the only container shapes handled. Any
            // other type the source returns raises TwainError instead of returning a null
            // capability.
            switch ((ImGearContainerType)block.ConType)
            {
                case ImGearContainerType.ARRAY:
                    capability = new ImGearCapArray(block);
                    break;
                case ImGearContainerType.ENUMERATION:
                    capability = new ImGearCapEnumeration(block);
                    break;
                case ImGearContainerType.ONEVALUE:
                    capability = new ImGearCapOneValue(block);
                    break;
                case ImGearContainerType.RANGE:
                    capability = new ImGearCapRange(block);
                    break;
                default:
                    ImGearException.ThrowError(TwainError, TwainStrings.StringResolver.GetString(1958999599));
                    break;
            }
            return capability;
        }

        /// <summary>
        /// Sends a SET or RESET for one capability. A rejection does not throw: it is reported
        /// through ImGearWarning.Raise. That lets the Acquire methods carry on when a source
        /// refuses one of the capability settings they send.
        /// </summary>
        public void SetCapability(ImGearCap capability, ImGearMessages message)
        {
            if (capability == null)
            {
                ImGearException.ThrowError(InvalidParameterError);
            }
            // Only SET and RESET are accepted here, and any other message, such as a GET, is
            // rejected as InvalidParameterError before any native call.
            if (message != ImGearMessages.SET && message != ImGearMessages.RESET)
            {
                ImGearException.ThrowError(InvalidParameterError);
            }
            // The block the wrapper already holds is sent as it is, and the source reads the value
            // from the container handle inside it.
            TwainEnums.CapabilityBlock block = capability.containerInfo;
            TwainEnums.ReturnCode returnCode = DsmEntryCapability(ref appIdentity, ref sourceIdentity, TwainEnums.DataGroup.CONTROL, TwainEnums.DataArgType.CAPABILITY, message, ref block);
            if (returnCode == TwainEnums.ReturnCode.SUCCESS)
            {
                return;
            }
            bool hasCondition;
            // A failed call whose status reports condition code zero is treated as success and
            // returns silently.
            string condition = GetStatusDescription(out hasCondition);
            if (!hasCondition)
            {
                return;
            }
            // The warning names the operation, with different wording for SET and RESET, and the
            // capability ID. The source's condition text is appended when GetConditionDescription
            // recognises the code.
            string warning = string.Format(TwainStrings.StringCatalog.GetString(1958999599),
                message == ImGearMessages.SET ? TwainStrings.StringCatalog.GetString(1958999598) : TwainStrings.EnumFieldNames.GetString(1958999599),
                capability.ID.ToString());
            if (condition != null)
            {
                warning = warning + TwainStrings.EnumFieldNames.GetString(1958999598) + condition;
            }
            ImGearWarning.Raise(TwainError, warning);
        }

        /// <summary>
        /// Reads the source's current scan frame. Each of the four fixed-point edges is converted
        /// to double, overwriting the zero values the rectangle was built with.
        /// </summary>
        public ImGearDoubleRectangle GetImageLayout()
        {
            ImGearDoubleRectangle layout = new ImGearDoubleRectangle(0d, 0d);
            TwainStructs.ImageLayoutData layoutData = default(TwainStructs.ImageLayoutData);
            TwainEnums.ReturnCode returnCode = DsmEntryImageLayout(ref appIdentity, ref sourceIdentity, TwainEnums.DataGroup.IMAGE, TwainEnums.DataArgType.IMAGELAYOUT, TwainEnums.MessageId.GET, ref layoutData);
            CheckReturnCode(returnCode, TwainStrings.StringResolver.GetString(1958999598), 0, 0);
            layout.Left = layoutData.Frame.Left.ToDouble();
            layout.Top = layoutData.Frame.Top.ToDouble();
            layout.Right = layoutData.Frame.Right.ToDouble();
            layout.Bottom = layoutData.Frame.Bottom.ToDouble();
            return layout;
        }

        /// <summary>
        /// Sets the scan frame from the rectangle's four edges. Document, page and frame numbers
        /// are always sent as 1, so only the frame geometry comes from the caller.
        /// </summary>
        public void SetImageLayout(ImGearDoubleRectangle imageLayout)
        {
            TwainStructs.ImageLayoutData layoutData = default(TwainStructs.ImageLayoutData);
            layoutData.DocumentNumber = 1u;
            layoutData.PageNumber = 1u;
            layoutData.FrameNumber = 1u;
            layoutData.Frame.Left.SetFromDouble(imageLayout.Left);
            layoutData.Frame.Top.SetFromDouble(imageLayout.Top);
            layoutData.Frame.Right.SetFromDouble(imageLayout.Right);
            layoutData.Frame.Bottom.SetFromDouble(imageLayout.Bottom);
            TwainEnums.ReturnCode returnCode = DsmEntryImageLayout(ref appIdentity, ref sourceIdentity, TwainEnums.DataGroup.IMAGE, TwainEnums.DataArgType.IMAGELAYOUT, TwainEnums.MessageId.SET, ref layoutData);
            CheckReturnCode(returnCode, TwainStrings.StringResolver.GetString(1958999597), 0, 0);
        }

        /// <summary>
        /// Scans one page with the feeder turned off and the transfer count set to 1. Returns the
        /// first page collected, or null when the user closed the source without a transfer and the
        /// document stayed empty.
        /// </summary>
        public ImGearPage AcquireToPage()
        {
            if (!sourceOpen)
            {
                ImGearException.ThrowError(TwainError, TwainStrings.EnumFieldNames.GetString(1958999597));
            }
            // One capability object is reused: its ID and Value change before each SET. Because
            // SetCapability turns rejections into warnings, a source without a feeder still
            // reaches EnableSource.
            ImGearCapOneValue capability = new ImGearCapOneValue(ImGearCapabilities.CAP_FEEDERENABLED);
            capability.Value = false;
            SetCapability(capability, ImGearMessages.SET);
            capability.ID = ImGearCapabilities.CAP_XFERCOUNT;
            capability.Value = 1L;
            SetCapability(capability, ImGearMessages.SET);
            EnableSource(useUI);
            ImGearDocument document = new ImGearDocument();
            ProcessEvents(document);
            // A CLOSEDSOK event disables the source without transferring anything, which is how
            // the document can end up with no pages.
            if (document.Pages.Count > 0)
            {
                return document.Pages[0];
            }
            return null;
        }

        /// <summary>
        /// Enables the feeder and automatic feeding, requests pageCount transfers, and collects
        /// every transferred page in a new document. The document may be empty when the source
        /// closes without a transfer.
        /// </summary>
        public ImGearDocument AcquireToDoc(int pageCount)
        {
            if (!sourceOpen)
            {
                ImGearException.ThrowError(TwainError, TwainStrings.ValueFieldNames.GetString(1958999599));
            }
            ImGearCapOneValue capability = new ImGearCapOneValue(ImGearCapabilities.CAP_FEEDERENABLED);
            capability.Value = true;
            SetCapability(capability, ImGearMessages.SET);
            capability.ID = ImGearCapabilities.CAP_AUTOFEED;
            capability.Value = true;
            SetCapability(capability, ImGearMessages.SET);
            capability.ID = ImGearCapabilities.CAP_XFERCOUNT;
            capability.Value = pageCount;
            SetCapability(capability, ImGearMessages.SET);
            EnableSource(useUI);
            ImGearDocument document = new ImGearDocument();
            ProcessEvents(document);
            return document;
        }

        public void Acquire(int pageCount)
        {
            Acquire(pageCount, true);
        }

        /// <summary>
        /// Runs an acquisition without collecting pages. ProcessEvents gets a null document, so
        /// pages reach the caller only through AfterPage or, for file transfers, as files on disk.
        /// </summary>
        public void Acquire(int pageCount, bool enableFeeder)
        {
            if (!sourceOpen)
            {
                ImGearException.ThrowError(TwainError, TwainStrings.StringCatalog.GetString(1958999597));
            }
            // With the feeder on, pageCount is sent as the transfer count. With it off, feeder and
            // autofeed are switched off and the count is forced to 1, ignoring pageCount.
            if (enableFeeder)
            {
                ImGearCapOneValue capability = new ImGearCapOneValue(ImGearCapabilities.CAP_FEEDERENABLED);
                capability.Value = true;
                SetCapability(capability, ImGearMessages.SET);
                capability.ID = ImGearCapabilities.CAP_AUTOFEED;
                capability.Value = true;
                SetCapability(capability, ImGearMessages.SET);
                capability.ID = ImGearCapabilities.CAP_XFERCOUNT;
                capability.Value = pageCount;
                SetCapability(capability, ImGearMessages.SET);
            }
            else
            {
                ImGearCapOneValue capability = new ImGearCapOneValue(ImGearCapabilities.CAP_FEEDERENABLED);
                capability.Value = false;
                SetCapability(capability, ImGearMessages.SET);
                capability.ID = ImGearCapabilities.CAP_AUTOFEED;
                capability.Value = false;
                SetCapability(capability, ImGearMessages.SET);
                capability.ID = ImGearCapabilities.CAP_XFERCOUNT;
                capability.Value = 1;
                SetCapability(capability, ImGearMessages.SET);
            }
            EnableSource(useUI);
            ProcessEvents(null);
        }

        /// <summary>
        /// Opens the source's settings dialog without acquiring. It requires CAP_ENABLEDSUIONLY to
        /// report true, then pumps events until the source closes the dialog.
        /// </summary>
        public void ShowSourceUI()
        {
            if (!sourceOpen)
            {
                ImGearException.ThrowError(TwainError, TwainStrings.EnumFieldNames.GetString(1958999597));
            }
            // IsCapabilitySet raises an error for a capability whose value type is not boolean,
            // and returns false for a boolean capability not reported as a single value.
            if (!IsCapabilitySet(ImGearCapabilities.CAP_ENABLEDSUIONLY))
            {
                ImGearException.ThrowError(TwainError, TwainStrings.ValueFieldNames.GetString(1958999598));
            }
            EnableSourceUIOnly();
            ProcessEvents(null);
        }

        /// <summary>
        /// Acquires pageCount pages into memory and then saves each one through the image-file
        /// writer. The scan file settings stay active for the whole call so that any file transfer
        /// during it uses the caller's name and format.
        /// </summary>
        public void AcquireToFile(string fileName, int pageCount, ImGearSavingFormats fileFormat, bool savePagesSeparately)
        {
            if (!sourceOpen)
            {
                ImGearException.ThrowError(TwainError, TwainStrings.ValueFieldNames.GetString(1958999599));
            }
            scanFileSettings.FileName = fileName;
            // The saving format is narrowed to its low 16 bits to get the plain format value, so
            // 0x00010014 would become 20, the value of FormatTiff.
            scanFileSettings.FileFormat = (ImGearFormats)((int)fileFormat & 65535);
            // MultiPageScan is what makes BuildFileName number the pages or keep one shared name.
            // Outside this method it is false, so later acquisitions keep plain names.
            scanFileSettings.MultiPageScan = true;
            try
            {
                ImGearDocument document = AcquireToDoc(pageCount);
                for (int pageIndex = 0; pageIndex < document.Pages.Count; pageIndex++)
                {
                    // Page numbers passed to BuildFileName are 1-based, while the page index used
                    // for saving stays 0-based.
                    string pageFileName = BuildFileName(scanFileSettings.FileName, scanFileSettings.FileFormat, pageIndex + 1, savePagesSeparately);
                    CoreIO.Options.StreamFileMode mode;
                    // An existing file is opened instead of recreated. When all pages share one
                    // name, the first iteration creates the file and later iterations open it
                    // again for the next page index.
                    if (File.Exists(pageFileName))
                    {
                        mode = CoreIO.Options.StreamFileMode.Open;
                    }
                    else
                    {
                        mode = CoreIO.Options.StreamFileMode.Create;
                    }
                    using (CoreIO.ImageStream stream = CoreIO.ImageStream.Open(pageFileName, mode, CoreIO.Options.StreamAccess.ReadWrite, CoreIO.Options.StreamShare.Read))
                    {
                        ImGearFileFormats.SavePageToImageStream(document.Pages[pageIndex], stream, pageIndex, PageSavingMode, fileFormat);
                    }
                }
            }
            finally
            {
                // The reset runs whether the acquisition or a save throws, so a failed call cannot
                // leave a file target behind for the next acquisition.
                scanFileSettings.FileName = string.Empty;
                scanFileSettings.FileFormat = FormatUnknown;
                scanFileSettings.MultiPageScan = false;
            }
        }

        /// <summary>
        /// This and the following file-system methods all work the same way: check that a source is
        /// open, fill FileInfoData with the names, send one FILESYSTEM message, and let
        /// CheckReturnCode report a failure with the names formatted into the text.
        /// </summary>
        public void ChangeDirectory(string directoryName)
        {
            if (!sourceOpen)
            {
                ImGearException.ThrowError(TwainError, TwainStrings.StringResolver.GetString(1958999596));
            }
            TwainArgs.FileInfoData fileData = default(TwainArgs.FileInfoData);
            fileData.InputName = directoryName;
            TwainEnums.ReturnCode returnCode = DsmEntryFileSystem(ref appIdentity, ref sourceIdentity, TwainEnums.DataGroup.CONTROL, TwainEnums.DataArgType.FILESYSTEM, TwainEnums.MessageId.CHANGEDIRECTORY, ref fileData);
            CheckReturnCode(returnCode, string.Format(TwainStrings.StringResolver.GetString(1958999587), directoryName), 0, 0);
        }

        public void CopyFile(string sourceFileName, string destinationFileName, bool recursive)
        {
            if (!sourceOpen)
            {
                ImGearException.ThrowError(TwainError, TwainStrings.StringCatalog.GetString(1958999597));
            }
            TwainArgs.FileInfoData fileData = default(TwainArgs.FileInfoData);
            fileData.InputName = sourceFileName;
            fileData.OutputName = destinationFileName;
            // Convert.ToInt32 turns the recursion flag into 1 or 0 for the native field.
            fileData.Recursive = Convert.ToInt32(recursive);
            TwainEnums.ReturnCode returnCode = DsmEntryFileSystem(ref appIdentity, ref sourceIdentity, TwainEnums.DataGroup.CONTROL, TwainEnums.DataArgType.FILESYSTEM, TwainEnums.MessageId.COPY, ref fileData);
            CheckReturnCode(returnCode, string.Format(TwainStrings.EnumFieldNames.GetString(1958999596), sourceFileName, destinationFileName), 0, 0);
        }

        public void CreateDirectory(string directoryName)
        {
            if (!sourceOpen)
            {
                ImGearException.ThrowError(TwainError, TwainStrings.EnumFieldNames.GetString(1958999597));
            }
            TwainArgs.FileInfoData fileData = default(TwainArgs.FileInfoData);
            fileData.InputName = directoryName;
            TwainEnums.ReturnCode returnCode = DsmEntryFileSystem(ref appIdentity, ref sourceIdentity, TwainEnums.DataGroup.CONTROL, TwainEnums.DataArgType.FILESYSTEM, TwainEnums.MessageId.CREATEDIRECTORY, ref fileData);
            CheckReturnCode(returnCode, string.Format(TwainStrings.EnumFieldNames.GetString(1958999587), directoryName), 0, 0);
        }

        public void DeleteFile(string fileName, bool recursive)
        {
            if (!sourceOpen)
            {
                ImGearException.ThrowError(TwainError, TwainStrings.ValueFieldNames.GetString(1958999599));
            }
            TwainArgs.FileInfoData fileData = default(TwainArgs.FileInfoData);
            fileData.InputName = fileName;
            fileData.Recursive = Convert.ToInt32(recursive);
            TwainEnums.ReturnCode returnCode = DsmEntryFileSystem(ref appIdentity, ref sourceIdentity, TwainEnums.DataGroup.CONTROL, TwainEnums.DataArgType.FILESYSTEM, TwainEnums.MessageId.DELETE, ref fileData);
            CheckReturnCode(returnCode, string.Format(TwainStrings.StringResolver.GetString(1958999586), fileName), 0, 0);
        }

        public void FormatMedia(string deviceName)
        {
            if (!sourceOpen)
            {
                ImGearException.ThrowError(TwainError, TwainStrings.StringResolver.GetString(1958999596));
            }
            TwainArgs.FileInfoData fileData = default(TwainArgs.FileInfoData);
            fileData.InputName = deviceName;
            TwainEnums.ReturnCode returnCode = DsmEntryFileSystem(ref appIdentity, ref sourceIdentity, TwainEnums.DataGroup.CONTROL, TwainEnums.DataArgType.FILESYSTEM, TwainEnums.MessageId.FORMATMEDIA, ref fileData);
            CheckReturnCode(returnCode, string.Format(TwainStrings.StringResolver.GetString(1958999585), deviceName), 0, 0);
        }

        public void RenameFile(string oldName, string newName)
        {
            if (!sourceOpen)
            {
                ImGearException.ThrowError(TwainError, TwainStrings.StringCatalog.GetString(1958999597));
            }
            TwainArgs.FileInfoData fileData = default(TwainArgs.FileInfoData);
            fileData.InputName = oldName;
            fileData.OutputName = newName;
            TwainEnums.ReturnCode returnCode = DsmEntryFileSystem(ref appIdentity, ref sourceIdentity, TwainEnums.DataGroup.CONTROL, TwainEnums.DataArgType.FILESYSTEM, TwainEnums.MessageId.RENAME, ref fileData);
            CheckReturnCode(returnCode, string.Format(TwainStrings.StringCatalog.GetString(1958999596), oldName, newName), 0, 0);
        }

        /// <summary>
        /// The Details struct inside the new ImGearFileInfo is passed by reference, so the source
        /// writes the file's information straight into the object that is returned.
        /// </summary>
        public ImGearFileInfo GetFileInfo(string fileName)
        {
            if (!sourceOpen)
            {
                ImGearException.ThrowError(TwainError, TwainStrings.EnumFieldNames.GetString(1958999597));
            }
            ImGearFileInfo fileInfo = new ImGearFileInfo();
            fileInfo.Details.InputName = fileName;
            TwainEnums.ReturnCode returnCode = DsmEntryFileSystem(ref appIdentity, ref sourceIdentity, TwainEnums.DataGroup.CONTROL, TwainEnums.DataArgType.FILESYSTEM, TwainEnums.MessageId.GETINFO, ref fileInfo.Details);
            CheckReturnCode(returnCode, string.Format(TwainStrings.StringResolver.GetString(1958999584), fileName), 0, 0);
            return fileInfo;
        }

        /// <summary>
        /// Starts a directory walk on the source. The returned object's Details must be passed back
        /// to GetNextFile and CloseFile, because the source keeps its position in that struct.
        /// </summary>
        public ImGearFileInfo GetFirstFile()
        {
            if (!sourceOpen)
            {
                ImGearException.ThrowError(TwainError, TwainStrings.ValueFieldNames.GetString(1958999599));
            }
            ImGearFileInfo fileInfo = new ImGearFileInfo();
            TwainEnums.ReturnCode returnCode = DsmEntryFileSystem(ref appIdentity, ref sourceIdentity, TwainEnums.DataGroup.CONTROL, TwainEnums.DataArgType.FILESYSTEM, TwainEnums.MessageId.GETFIRSTFILE, ref fileInfo.Details);
            CheckReturnCode(returnCode, TwainStrings.StringCatalog.GetString(1958999587), 0, 0);
            return fileInfo;
        }

        /// <summary>
        /// Advances the walk in place inside the caller's object. A non-success code, including the
        /// end of the listing, raises an error only when the source's status carries a nonzero
        /// condition.
        /// </summary>
        public void GetNextFile(ImGearFileInfo fileInfo)
        {
            if (fileInfo == null)
            {
                ImGearException.ThrowError(InvalidParameterError);
            }
            if (!sourceOpen)
            {
                ImGearException.ThrowError(TwainError, TwainStrings.StringCatalog.GetString(1958999597));
            }
            TwainEnums.ReturnCode returnCode = DsmEntryFileSystem(ref appIdentity, ref sourceIdentity, TwainEnums.DataGroup.CONTROL, TwainEnums.DataArgType.FILESYSTEM, TwainEnums.MessageId.GETNEXTFILE, ref fileInfo.Details);
            CheckReturnCode(returnCode, TwainStrings.StringCatalog.GetString(1958999586), 0, 0);
        }

        /// <summary>
        /// Ends a directory walk started with GetFirstFile, using the same Details struct.
        /// </summary>
        public void CloseFile(ImGearFileInfo fileInfo)
        {
            if (fileInfo == null)
            {
                ImGearException.ThrowError(InvalidParameterError);
            }
            if (!sourceOpen)
            {
                ImGearException.ThrowError(TwainError, TwainStrings.EnumFieldNames.GetString(1958999597));
            }
            TwainEnums.ReturnCode returnCode = DsmEntryFileSystem(ref appIdentity, ref sourceIdentity, TwainEnums.DataGroup.CONTROL, TwainEnums.DataArgType.FILESYSTEM, TwainEnums.MessageId.GETCLOSE, ref fileInfo.Details);
            CheckReturnCode(returnCode, TwainStrings.EnumFieldNames.GetString(1958999586), 0, 0);
        }

        /// <summary>
        /// Transfers whatever images the source already has pending, without a message loop or the
        /// source's UI.
        /// </summary>
        public ImGearPage GetCurrentImage()
        {
            if (!sourceOpen)
            {
                ImGearException.ThrowError(TwainError, TwainStrings.EnumFieldNames.GetString(1958999597));
            }
            // The current image is fetched with the UI hidden, and the source is always disabled
            // again, even when the transfer throws; a failed transfer has disabled it already.
            EnableSource(false);
            try
            {
                ImGearDocument document = new ImGearDocument();
                // TransferPages loops until no transfers are pending, so with several pending
                // images all of them are pulled and only the first is returned.
                TransferPages(document);
                return document.Pages.Count > 0 ? document.Pages[0] : null;
            }
            finally
            {
                if (sourceEnabled) DisableSource();
            }
        }

        /// <summary>
        /// Loads a saved block of custom source settings from a file and sends it to the source. It
        /// requires CAP_CUSTOMDSDATA to be true. A file read error and any native failure are each
        /// raised as TwainError with their own message.
        /// </summary>
        public void LoadCustomDSData(string fileName)
        {
            if (!sourceOpen)
            {
                ImGearException.ThrowError(TwainError, TwainStrings.ValueFieldNames.GetString(1958999599));
            }
            if (!IsCapabilitySet(ImGearCapabilities.CAP_CUSTOMDSDATA))
            {
                ImGearException.ThrowError(TwainError, TwainStrings.StringResolver.GetString(1958999591));
            }
            TwainEnums.ReturnCode returnCode = TwainEnums.ReturnCode.FAILURE;
            TwainStrings.CustomDsDataInfo customData = default(TwainStrings.CustomDsDataInfo);
            customData.InfoData = IntPtr.Zero;
            byte[] data = null;
            try
            {
                // The whole file is read into one managed array sized from the stream length, and
                // that size is also the byte count sent to the source.
                using (FileStream stream = new FileStream(fileName, FileMode.Open, FileAccess.Read))
                {
                    customData.InfoLength = (int)stream.Length;
                    data = new byte[customData.InfoLength];
                    stream.Read(data, 0, customData.InfoLength);
                }
            }
            catch
            {
                ImGearException.ThrowError(TwainError, TwainStrings.ValueFieldNames.GetString(1958999597) + fileName);
            }
            try
            {
                try
                {
                    // The bytes are copied into unmanaged memory, because the source receives a
                    // pointer in InfoData rather than a managed array.
                    customData.InfoData = Marshal.AllocHGlobal(customData.InfoLength);
                    IntPtr lockedData = GlobalLock(customData.InfoData);
                    if (lockedData == IntPtr.Zero)
                    {
                        ImGearException.ThrowError(TwainError, TwainStrings.EnumFieldNames.GetString(1958999585));
                    }
                    Marshal.Copy(data, 0, lockedData, customData.InfoLength);
                    returnCode = DsmEntryCustomData(ref appIdentity, ref sourceIdentity, TwainEnums.DataGroup.CONTROL, TwainEnums.DataArgType.CUSTOMDSDATA, TwainEnums.MessageId.SET, ref customData);
                    CheckReturnCode(returnCode, TwainStrings.EnumFieldNames.GetString(1958999584), 0, 0);
                    GlobalUnlock(customData.InfoData);
                }
                catch
                {
                    // Any failure in this block, including an error raised by CheckReturnCode, is
                    // replaced by one generic TwainError, so the source's condition text does not
                    // reach the caller.
                    ImGearException.ThrowError(TwainError, TwainStrings.StringResolver.GetString(1958999590));
                }
            }
            finally
            {
                // The finally block frees the unmanaged copy both after success and after an
                // error.
                if (customData.InfoData != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(customData.InfoData);
                }
            }
        }

        /// <summary>
        /// Fetches the source's custom settings block and writes it to a file, replacing any
        /// existing one. The native memory is released before the file is opened, so a file error
        /// cannot leave it allocated.
        /// </summary>
        public void SaveCustomDSData(string fileName)
        {
            if (!sourceOpen)
            {
                ImGearException.ThrowError(TwainError, TwainStrings.StringResolver.GetString(1958999596));
            }
            if (!IsCapabilitySet(ImGearCapabilities.CAP_CUSTOMDSDATA))
            {
                ImGearException.ThrowError(TwainError, TwainStrings.StringCatalog.GetString(1958999585));
            }
            TwainEnums.ReturnCode returnCode = TwainEnums.ReturnCode.FAILURE;
            TwainStrings.CustomDsDataInfo customData = default(TwainStrings.CustomDsDataInfo);
            customData.InfoData = IntPtr.Zero;
            byte[] data = null;
            try
            {
                try
                {
                    // With GET the source fills InfoData with memory of its own and reports the
                    // size in InfoLength.
                    returnCode = DsmEntryCustomData(ref appIdentity, ref sourceIdentity, TwainEnums.DataGroup.CONTROL, TwainEnums.DataArgType.CUSTOMDSDATA, TwainEnums.MessageId.GET, ref customData);
                    CheckReturnCode(returnCode, TwainStrings.StringCatalog.GetString(1958999584), 0, 0);
                    // The managed copy is sized from InfoLength, and the same length is later used
                    // for the file write.
                    data = new byte[customData.InfoLength];
                    IntPtr lockedData = GlobalLock(customData.InfoData);
                    if (lockedData == IntPtr.Zero)
                    {
                        ImGearException.ThrowError(TwainError, TwainStrings.EnumFieldNames.GetString(1958999585));
                    }
                    Marshal.Copy(lockedData, data, 0, customData.InfoLength);
                    GlobalUnlock(customData.InfoData);
                }
                catch
                {
                    ImGearException.ThrowError(TwainError, TwainStrings.StringCatalog.GetString(1958999591));
                }
            }
            finally
            {
                // Frees the memory the source handed over once its bytes have been copied into the
                // managed array.
                if (customData.InfoData != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(customData.InfoData);
                }
            }
            try
            {
                using (FileStream stream = new FileStream(fileName, FileMode.Create, FileAccess.Write))
                {
                    stream.Write(data, 0, customData.InfoLength);
                }
            }
            catch
            {
                ImGearException.ThrowError(TwainError, TwainStrings.StringResolver.GetString(1958999589) + fileName);
            }
        }

        /// <summary>
        /// Maps the four supported formats (BMP, PNG, TIFF and JPEG as JFIF) to TWAIN file types.
        /// Any other format raises TwainError with the format value, so the BMP initial value is
        /// only returned for FormatBmp.
        /// </summary>
        internal static TwainEnums.FileType ToTwainFileType(ImGearFormats format)
        {
            TwainEnums.FileType fileType = TwainEnums.FileType.BMP;
            switch (format)
            {
                case FormatBmp:
                    fileType = TwainEnums.FileType.BMP;
                    break;
                case FormatPng:
                    fileType = TwainEnums.FileType.PNG;
                    break;
                case FormatTiff:
                    fileType = TwainEnums.FileType.TIFF;
                    break;
                case FormatJpeg:
                    fileType = TwainEnums.FileType.JFIF;
                    break;
                default:
                    ImGearException.ThrowError(TwainError, TwainStrings.StringCatalog.GetString(1958999590), (int)format);
                    break;
            }
            return fileType;
        }

        /// <summary>
        /// Reverse mapping that never throws. Single-page and multi-page TIFF both map to
        /// FormatTiff, and any other type gives FormatUnknown, for which BuildFileName falls back
        /// to a default extension.
        /// </summary>
        internal static ImGearFormats ToImGearFormat(TwainEnums.FileType fileType)
        {
            ImGearFormats format;
            switch (fileType)
            {
                case TwainEnums.FileType.TIFF:
                case TwainEnums.FileType.TIFFMULTI:
                    format = FormatTiff;
                    break;
                case TwainEnums.FileType.JFIF:
                    format = FormatJpeg;
                    break;
                case TwainEnums.FileType.PNG:
                    format = FormatPng;
                    break;
                case TwainEnums.FileType.BMP:
                    format = FormatBmp;
                    break;
                default:
                    format = FormatUnknown;
                    break;
            }
            return format;
        }

        /// <summary>
        /// Fills in the application identity and opens the manager. It throws if the manager is
        /// already open. Id is zeroed so the manager can assign one, and the version, protocol 1.9
        /// and supported groups are announced.
        /// </summary>
        private void OpenSourceManager()
        {
            if (sourceManagerOpen)
            {
                ImGearException.ThrowError(TwainError, TwainStrings.StringCatalog.GetString(1958999589));
            }
            appIdentity.Id = 0u;
            appIdentity.Version.MajorNum = 14;
            appIdentity.Version.MinorNum = 0;
            appIdentity.Version.Language = 13;
            appIdentity.Version.Country = 1;
            appIdentity.Version.Info = string.Format(TwainStrings.StringResolver.GetString(1958999588), 14, 0, 0);
            // The application announces the 1.9 protocol and only the control and image groups,
            // matching the image-only transfer paths below.
            appIdentity.ProtocolMajor = 1;
            appIdentity.ProtocolMinor = 9;
            // Control and image are supported, and no audio group is requested.
            appIdentity.SupportedGroups = (uint)(TwainEnums.DataGroup.CONTROL | TwainEnums.DataGroup.IMAGE);
            appIdentity.Manufacturer = TwainStrings.StringCatalog.GetString(1958999588);
            appIdentity.ProductFamily = TwainStrings.StringCatalog.GetString(1958999611);
            appIdentity.ProductName = applicationName;
            // The window handle goes by reference as the parent for OPENDSM.
            TwainEnums.ReturnCode returnCode = DsmEntryParent(ref appIdentity, IntPtr.Zero, TwainEnums.DataGroup.CONTROL, TwainEnums.DataArgType.PARENT, TwainEnums.MessageId.OPENDSM, ref windowHandle);
            // A non-success result raises TwainError directly instead of going through
            // CheckReturnCode, since no status can be asked of a manager that did not open.
            // sourceManagerOpen is set only after success and a nonzero Id assigned by the
            // manager.
            if (returnCode != TwainEnums.ReturnCode.SUCCESS)
            {
                ImGearException.ThrowError(TwainError, TwainStrings.ValueFieldNames.GetString(1958999587));
            }
            else if (appIdentity.Id != 0u)
            {
                sourceManagerOpen = true;
            }
        }

        /// <summary>
        /// Disconnects from the manager. It refuses while a source is still open, because every
        /// open source must be closed first.
        /// </summary>
        private void CloseSourceManager()
        {
            if (!sourceManagerOpen)
            {
                ImGearException.ThrowError(TwainError, TwainStrings.EnumFieldNames.GetString(1958999590));
            }
            if (sourceOpen)
            {
                ImGearException.ThrowError(TwainError, TwainStrings.EnumFieldNames.GetString(1958999589));
            }
            TwainEnums.ReturnCode returnCode = DsmEntryParent(ref appIdentity, IntPtr.Zero, TwainEnums.DataGroup.CONTROL, TwainEnums.DataArgType.PARENT, TwainEnums.MessageId.CLOSEDSM, ref windowHandle);
            CheckReturnCode(returnCode, TwainStrings.StringResolver.GetString(1958999611), 0, 0);
            // The flag is cleared only after CheckReturnCode returns. If the close raised an
            // error, the manager still counts as open and Dispose will try again.
            sourceManagerOpen = false;
        }

        /// <summary>
        /// Walks the manager's list from GETFIRST until a ProductName equals the requested name
        /// with an exact, case-sensitive comparison. On return sourceIdentity holds the match, and
        /// reaching the end of the list raises TwainError.
        /// </summary>
        private void SelectSourceByName(string sourceName)
        {
            sourceIdentity.Id = 0u;
            TwainEnums.ReturnCode returnCode = DsmEntryIdentity(ref appIdentity, IntPtr.Zero, TwainEnums.DataGroup.CONTROL, TwainEnums.DataArgType.IDENTITY, TwainEnums.MessageId.GETFIRST, ref sourceIdentity);
            CheckReturnCode(returnCode, TwainStrings.StringCatalog.GetString(1958999610), 0, 0);
            // The first entry is compared before any GETNEXT, so a match on the first source never
            // asks for a second one.
            while (sourceIdentity.ProductName != sourceName)
            {
                sourceIdentity.Id = 0u;
                returnCode = DsmEntryIdentity(ref appIdentity, IntPtr.Zero, TwainEnums.DataGroup.CONTROL, TwainEnums.DataArgType.IDENTITY, TwainEnums.MessageId.GETNEXT, ref sourceIdentity);
                if (returnCode == TwainEnums.ReturnCode.ENDOFLIST)
                {
                    ImGearException.ThrowError(TwainError, TwainStrings.StringCatalog.GetString(1958999609));
                }
                CheckReturnCode(returnCode, TwainStrings.StringCatalog.GetString(1958999608), 0, 0);
            }
        }

        /// <summary>
        /// Opens whichever source the selection methods left in sourceIdentity. The manager is
        /// addressed with a zero destination and fills in the rest of the identity.
        /// </summary>
        private void OpenDataSource()
        {
            if (!sourceManagerOpen)
            {
                ImGearException.ThrowError(TwainError, TwainStrings.StringResolver.GetString(1958999610));
            }
            if (sourceOpen)
            {
                ImGearException.ThrowError(TwainError, TwainStrings.StringResolver.GetString(1958999609));
            }
            TwainEnums.ReturnCode returnCode = DsmEntryIdentity(ref appIdentity, IntPtr.Zero, TwainEnums.DataGroup.CONTROL, TwainEnums.DataArgType.IDENTITY, TwainEnums.MessageId.OPENDS, ref sourceIdentity);
            CheckReturnCode(returnCode, TwainStrings.EnumFieldNames.GetString(1958999588), 0, 0);
            sourceOpen = true;
        }

        /// <summary>
        /// Closes the open source and zeroes its Id so the next selection starts from an empty
        /// identity.
        /// </summary>
        private void CloseDataSource()
        {
            if (!sourceOpen)
            {
                ImGearException.ThrowError(TwainError, TwainStrings.StringCatalog.GetString(1958999615));
            }
            TwainEnums.ReturnCode returnCode = DsmEntryIdentity(ref appIdentity, IntPtr.Zero, TwainEnums.DataGroup.CONTROL, TwainEnums.DataArgType.IDENTITY, TwainEnums.MessageId.CLOSEDS, ref sourceIdentity);
            CheckReturnCode(returnCode, TwainStrings.ValueFieldNames.GetString(1958999586), 0, 0);
            sourceOpen = false;
            sourceIdentity.Id = 0u;
        }

        /// <summary>
        /// Enables the open source for acquisition, non-modal, with or without its own dialog. The
        /// caller must then pump events or transfer directly, because the source reports progress
        /// through messages.
        /// </summary>
        private void EnableSource(bool showUI)
        {
            if (!sourceOpen)
            {
                ImGearException.ThrowError(TwainError, TwainStrings.EnumFieldNames.GetString(1958999597));
            }
            if (sourceEnabled)
            {
                ImGearException.ThrowError(TwainError, TwainStrings.EnumFieldNames.GetString(1958999611));
            }
            TwainEnums.ReturnCode returnCode = TwainEnums.ReturnCode.FAILURE;
            // The parent window is refreshed from WindowHandle on every enable, so a handle
            // changed after opening is still used.
            userInterface.hParent = windowHandle;
            userInterface.ShowUI = Convert.ToUInt16(showUI);
            userInterface.ModalUI = Convert.ToUInt16(false);
            try
            {
                returnCode = DsmEntryUserInterface(ref appIdentity, ref sourceIdentity, TwainEnums.DataGroup.CONTROL, TwainEnums.DataArgType.USERINTERFACE, TwainEnums.MessageId.ENABLEDS, ref userInterface);
                CheckReturnCode(returnCode, TwainStrings.ValueFieldNames.GetString(1958999585), 0, 0);
                sourceEnabled = true;
            }
            catch (Exception ex)
            {
                // If enabling failed, DISABLEDS is sent to undo any partial enable, and its result
                // is ignored. sourceEnabled stays false, so no later DisableSource is attempted.
                returnCode = DsmEntryUserInterface(ref appIdentity, ref sourceIdentity, TwainEnums.DataGroup.CONTROL, TwainEnums.DataArgType.USERINTERFACE, TwainEnums.MessageId.DISABLEDS, ref userInterface);
                throw ex;
            }
        }

        /// <summary>
        /// Disables the source. It throws if the source is not enabled, so callers check
        /// sourceEnabled first where the source may already be disabled.
        /// </summary>
        private void DisableSource()
        {
            if (!sourceEnabled)
            {
                ImGearException.ThrowError(TwainError, TwainStrings.ValueFieldNames.GetString(1958999584));
            }
            TwainEnums.ReturnCode returnCode = DsmEntryUserInterface(ref appIdentity, ref sourceIdentity, TwainEnums.DataGroup.CONTROL, TwainEnums.DataArgType.USERINTERFACE, TwainEnums.MessageId.DISABLEDS, ref userInterface);
            // The flag is cleared before CheckReturnCode, so even a failed disable ends the
            // ProcessEvents loop and keeps Dispose from disabling again.
            sourceEnabled = false;
            CheckReturnCode(returnCode, TwainStrings.EnumFieldNames.GetString(1958999610), 0, 0);
        }

        /// <summary>
        /// Enables only the settings dialog, in modal form. ShowUI is not set here, so it keeps the
        /// value from the last EnableSource, or zero if there was none.
        /// </summary>
        private void EnableSourceUIOnly()
        {
            if (!sourceOpen)
            {
                ImGearException.ThrowError(TwainError, TwainStrings.StringResolver.GetString(1958999596));
            }
            if (sourceEnabled)
            {
                ImGearException.ThrowError(TwainError, TwainStrings.StringResolver.GetString(1958999608));
            }
            userInterface.hParent = windowHandle;
            // ModalUI stays set on the shared structure afterwards, but EnableSource resets it to
            // non-modal before its next use.
            userInterface.ModalUI = Convert.ToUInt16(true);
            TwainEnums.ReturnCode returnCode = DsmEntryUserInterface(ref appIdentity, ref sourceIdentity, TwainEnums.DataGroup.CONTROL, TwainEnums.DataArgType.USERINTERFACE, TwainEnums.MessageId.ENABLEDSUIONLY, ref userInterface);
            CheckReturnCode(returnCode, TwainStrings.StringResolver.GetString(1958999615), 0, 0);
            sourceEnabled = true;
        }

        /// <summary>
        /// Asks the manager for its default source, whose identity goes into sourceIdentity.
        /// </summary>
        private void SelectDefaultSource()
        {
            sourceIdentity.Id = 0u;
            TwainEnums.ReturnCode returnCode = DsmEntryIdentity(ref appIdentity, IntPtr.Zero, TwainEnums.DataGroup.CONTROL, TwainEnums.DataArgType.IDENTITY, TwainEnums.MessageId.GETDEFAULT, ref sourceIdentity);
            CheckReturnCode(returnCode, TwainStrings.ValueFieldNames.GetString(1958999592), 0, 0);
        }

        /// <summary>
        /// Shows the manager's selection dialog. The chosen source's identity goes into
        /// sourceIdentity.
        /// </summary>
        private void SelectSourceByUser()
        {
            sourceIdentity.Id = 0u;
            TwainEnums.ReturnCode returnCode = DsmEntryIdentity(ref appIdentity, IntPtr.Zero, TwainEnums.DataGroup.CONTROL, TwainEnums.DataArgType.IDENTITY, TwainEnums.MessageId.USERSELECT, ref sourceIdentity);
            // Cancel is checked before CheckReturnCode so that closing the dialog raises
            // TwainCancelledError instead of a general TWAIN error.
            if (returnCode == TwainEnums.ReturnCode.CANCEL)
            {
                ImGearException.ThrowError(TwainCancelledError, TwainStrings.StringResolver.GetString(1958999614));
            }
            CheckReturnCode(returnCode, TwainStrings.StringResolver.GetString(1958999613), 0, 0);
        }

        /// <summary>
        /// Reads a capability's current value whatever container the source uses for it. Callers
        /// unbox the result as long before casting to their enum, so they rely on integer
        /// capabilities coming back boxed as long.
        /// </summary>
        private object GetCurrentValue(ImGearCapabilities id)
        {
            object value = null;
            ImGearCap capability = GetCapability(id, ImGearMessages.GETCURRENT);
            // Range gives its CurrentValue, an array gives its first element, an enumeration gives
            // the element at its current index, and a single value gives Value. Any other
            // container type yields null.
            switch (capability.ContainerType)
            {
                case ImGearContainerType.RANGE:
                    value = ((ImGearCapRange)capability).CurrentValue;
                    break;
                case ImGearContainerType.ARRAY:
                    value = ((ImGearCapArray)capability)[0];
                    break;
                case ImGearContainerType.ENUMERATION:
                    {
                        ImGearCapEnumeration enumeration = (ImGearCapEnumeration)capability;
                        value = enumeration[enumeration.CurrentValueIndex];
                    }
                    break;
                case ImGearContainerType.ONEVALUE:
                    value = ((ImGearCapOneValue)capability).Value;
                    break;
            }
            return value;
        }

        /// <summary>
        /// Performs one transfer using the mechanism currently set in ICAP_XFERMECH, which is read
        /// again for each page. Native and memory transfers return a page. A file transfer returns
        /// null because the source writes the image straight to disk.
        /// </summary>
        private ImGearPage TransferImage(ushort pageNumber)
        {
            ImGearPage page = null;
            ImGearXferType transferType = (ImGearXferType)(long)GetCurrentValue(ImGearCapabilities.ICAP_XFERMECH);
            string fileName;
            TwainEnums.FileType fileType;
            switch (transferType)
            {
                case ImGearXferType.NATIVE:
                    page = TransferNative();
                    break;
                case ImGearXferType.MEMORY:
                    page = TransferMemory();
                    break;
                case ImGearXferType.FILE:
                    // During AcquireToFile each page gets its own name from the caller's base
                    // name. The caller's format is used when the source lists it as supported,
                    // otherwise the source's current file format.
                    if (scanFileSettings.FileName != string.Empty)
                    {
                        fileName = BuildFileName(scanFileSettings.FileName, scanFileSettings.FileFormat, pageNumber, true);
                        fileType = ToTwainFileType(scanFileSettings.FileFormat);
                        // IsFileFormatSupported answers false for a container that is neither an
                        // enumeration nor a single value, so the source's current format is used
                        // in that case.
                        if (!IsFileFormatSupported(fileType))
                        {
                            fileType = (TwainEnums.FileType)(long)GetCurrentValue(ImGearCapabilities.ICAP_IMAGEFILEFORMAT);
                        }
                    }
                    else
                    {
                        // Outside AcquireToFile, the source's current format decides both the
                        // transfer type and the extension used when naming the file under
                        // imageFileName.
                        fileType = (TwainEnums.FileType)(long)GetCurrentValue(ImGearCapabilities.ICAP_IMAGEFILEFORMAT);
                        fileName = BuildFileName(imageFileName, ToImGearFormat(fileType), pageNumber, true);
                    }
                    TransferFile(fileName, fileType);
                    break;
                default:
                    ImGearException.ThrowError(TwainError, TwainStrings.StringCatalog.GetString(1958999614), (int)transferType);
                    break;
            }
            return page;
        }

        /// <summary>
        /// Reads the image information, then asks the source for a native transfer. The source
        /// returns a global memory handle holding a bitmap. Its bytes are copied out and loaded
        /// through the BMP filter, and the page is given the resolution reported beforehand.
        /// </summary>
        private ImGearPage TransferNative()
        {
            ImGearPage page = null;
            TwainArgs.ImageInfoData imageInfo = default(TwainArgs.ImageInfoData);
            // Image information is read before the transfer starts, because only that call reports
            // the resolution later attached to the page.
            TwainEnums.ReturnCode returnCode = DsmEntryImageInfo(ref appIdentity, ref sourceIdentity, TwainEnums.DataGroup.IMAGE, TwainEnums.DataArgType.IMAGEINFO, TwainEnums.MessageId.GET, ref imageInfo);
            CheckReturnCode(returnCode, TwainStrings.EnumFieldNames.GetString(1958999609), 0, 0);
            IntPtr imageHandle = IntPtr.Zero;
            try
            {
                // Cancel and any result other than XFERDONE are both error paths. Only XFERDONE
                // leads to reading the returned handle.
                returnCode = DsmEntryNativeXfer(ref appIdentity, ref sourceIdentity, TwainEnums.DataGroup.IMAGE, TwainEnums.DataArgType.IMAGENATIVEXFER, TwainEnums.MessageId.GET, ref imageHandle);
                if (returnCode == TwainEnums.ReturnCode.CANCEL)
                {
                    ImGearException.ThrowError(TwainCancelledError, TwainStrings.StringCatalog.GetString(1958999613), 0);
                }
                else if (returnCode != TwainEnums.ReturnCode.XFERDONE)
                {
                    CheckReturnCode(returnCode, TwainStrings.StringResolver.GetString(1958999612), 0, 0);
                }
                else
                {
                    // Two BMP filter parameters, named by catalog strings, are changed for this
                    // load and restored afterwards. The first is always set to true.
                    IImGearFormat bmpFormat = ImGearFileFormats.Filters.Get(FormatBmp);
                    ImGearControlParameter firstParameter = bmpFormat.Parameters.GetByName(TwainStrings.ValueFieldNames.GetString(1958999591));
                    ImGearControlParameter secondParameter = bmpFormat.Parameters.GetByName(TwainStrings.EnumFieldNames.GetString(1958999608));
                    // The old values are saved here so they can be put back after the load,
                    // leaving the shared filter as other callers configured it.
                    bool firstValue = (bool)firstParameter.Value;
                    int secondValue = (int)secondParameter.Value;
                    firstParameter.Value = true;
                    // The second parameter is zeroed unless the source's ProductName begins with
                    // one of two catalog names. The comparison covers the first 9 or 13 characters
                    // and is case-sensitive.
                    if (string.Compare(sourceIdentity.ProductName, 0, TwainStrings.ValueFieldNames.GetString(1958999590), 0, 9, false) != 0
                        && string.Compare(sourceIdentity.ProductName, 0, TwainStrings.ValueFieldNames.GetString(1958999589), 0, 13, false) != 0)
                    {
                        secondParameter.Value = 0;
                    }
                    // GlobalSize gives the full allocation size, and the whole block is copied
                    // into a managed array before loading.
                    int size = GlobalSize(imageHandle);
                    byte[] data = new byte[size];
                    IntPtr lockedData = GlobalLock(imageHandle);
                    Marshal.Copy(lockedData, data, 0, size);
                    GlobalUnlock(imageHandle);
                    CoreIO.ImageStream stream = CoreIO.ImageStream.FromBytes(data, 0, size, CoreIO.Options.StreamAccess.Read);
                    page = ImGearFileFormats.LoadPageFromImageStream(stream, 0);
                    page.DIB.ImageResolution = GetResolution(imageInfo);
                    firstParameter.Value = firstValue;
                    secondParameter.Value = secondValue;
                }
            }
            finally
            {
                // The handle is freed in the finally block both after a successful load and after
                // an error, once it has been returned.
                if (imageHandle != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(imageHandle);
                }
            }
            return page;
        }

        /// <summary>
        /// Tells the source the target file name and format, reads the image information, and then
        /// has the source write the image itself. No page object is produced.
        /// </summary>
        private void TransferFile(string fileName, TwainEnums.FileType fileType)
        {
            TwainArgs.FileSpecification fileSpecification = default(TwainArgs.FileSpecification);
            fileSpecification.FileName = fileName;
            fileSpecification.Format = (ushort)fileType;
            // SETUPFILEXFER must come before IMAGEFILEXFER, because the source writes to the name
            // and format set here.
            TwainEnums.ReturnCode returnCode = DsmEntrySetupFileXfer(ref appIdentity, ref sourceIdentity, TwainEnums.DataGroup.CONTROL, TwainEnums.DataArgType.SETUPFILEXFER, TwainEnums.MessageId.SET, ref fileSpecification);
            CheckReturnCode(returnCode, TwainStrings.EnumFieldNames.GetString(1958999615), 0, 0);
            TwainArgs.ImageInfoData imageInfo = default(TwainArgs.ImageInfoData);
            returnCode = DsmEntryImageInfo(ref appIdentity, ref sourceIdentity, TwainEnums.DataGroup.IMAGE, TwainEnums.DataArgType.IMAGEINFO, TwainEnums.MessageId.GET, ref imageInfo);
            CheckReturnCode(returnCode, TwainStrings.ValueFieldNames.GetString(1958999588), 1, 0);
            // A cancelled file transfer raises TwainCancelledError with the extra value 1, while
            // the native and memory paths use 0 and 2 in their cancel errors.
            returnCode = DsmEntryImageInfo(ref appIdentity, ref sourceIdentity, TwainEnums.DataGroup.IMAGE, TwainEnums.DataArgType.IMAGEFILEXFER, TwainEnums.MessageId.GET, ref imageInfo);
            if (returnCode == TwainEnums.ReturnCode.CANCEL)
            {
                ImGearException.ThrowError(TwainCancelledError, TwainStrings.StringResolver.GetString(1958999603), 1);
                return;
            }
            if (returnCode != TwainEnums.ReturnCode.XFERDONE)
            {
                CheckReturnCode(returnCode, TwainStrings.EnumFieldNames.GetString(1958999614), 1, 0);
            }
        }

        /// <summary>
        /// Receives an image in strips through the source's buffered memory transfer. Uncompressed
        /// strips are written row by row into a page allocated in advance. CCITT-compressed strips
        /// are collected into a growing buffer and decoded once the last strip arrives.
        /// </summary>
        private ImGearPage TransferMemory()
        {
            ImGearPage page = null;
            // The compression is read from the source's current ICAP_COMPRESSION setting before
            // the transfer, and it decides which buffer strategy the loop uses.
            TwainEnums.Compression deviceCompression = (TwainEnums.Compression)(long)GetCurrentValue(ImGearCapabilities.ICAP_COMPRESSION);
            bool compressed = deviceCompression != TwainEnums.Compression.NONE;
            TwainArgs.SetupMemXferData setup = default(TwainArgs.SetupMemXferData);
            // SETUPMEMXFER returns the source's preferred strip buffer size in Preferred, and
            // every strip request offers exactly that many bytes.
            TwainEnums.ReturnCode returnCode = DsmEntrySetupMemXfer(ref appIdentity, ref sourceIdentity, TwainEnums.DataGroup.CONTROL, TwainEnums.DataArgType.SETUPMEMXFER, TwainEnums.MessageId.GET, ref setup);
            CheckReturnCode(returnCode, TwainStrings.StringResolver.GetString(1958999602), 0, 0);
            bool countRows = false;
            int preferredSize = (int)setup.Preferred;
            // Compressed data starts in a 128 KiB buffer that grows by at least the preferred
            // size. A preferred size of 262144, for example, makes each growth step 262144 instead
            // of 131072.
            int bufferSize = 131072;
            int growStep = 131072;
            IntPtr buffer = IntPtr.Zero;
            IntPtr compressedBuffer = IntPtr.Zero;
            try
            {
                if (compressed)
                {
                    compressedBuffer = Marshal.AllocHGlobal(bufferSize);
                    // In compressed mode, buffer is an interior pointer into compressedBuffer at
                    // offset bytesReceived, and it moves forward after each strip. In uncompressed
                    // mode it is one fixed buffer reused for every strip.
                    buffer = compressedBuffer;
                    if (growStep < preferredSize)
                    {
                        growStep = preferredSize;
                    }
                }
                else
                {
                    buffer = Marshal.AllocHGlobal(preferredSize);
                }
                TwainArgs.ImageInfoData imageInfo = default(TwainArgs.ImageInfoData);
                imageInfo.ImageWidth = 0;
                imageInfo.ImageLength = 0;
                returnCode = DsmEntryImageInfo(ref appIdentity, ref sourceIdentity, TwainEnums.DataGroup.IMAGE, TwainEnums.DataArgType.IMAGEINFO, TwainEnums.MessageId.GET, ref imageInfo);
                CheckReturnCode(returnCode, TwainStrings.StringResolver.GetString(1958999601), 2, 0);
                // Sources whose ProductName begins with a 5-character catalog name use row
                // counting. The height is then taken from the rows actually received, and the page
                // is cropped to it at the end.
                if (string.Compare(sourceIdentity.ProductName, 0, TwainStrings.StringResolver.GetString(1958999600), 0, 5, false) == 0)
                {
                    countRows = true;
                }
                // Width, height and bit depth must all be positive, because the uncompressed page
                // is allocated from them before any data arrives.
                if (imageInfo.ImageWidth <= 0 || imageInfo.ImageLength <= 0 || imageInfo.BitsPerPixel <= 0)
                {
                    ImGearException.ThrowError(TwainError, TwainStrings.EnumFieldNames.GetString(1958999613));
                }
                ImGearResolution resolution = GetResolution(imageInfo);
                if (!compressed)
                {
                    // The channel depth is the pixel depth split evenly across the channels. For
                    // example, 24-bit RGB gives 3 channels of 8, and 8-bit gray gives 1 channel of
                    // 8.
                    ImGearColorSpace colorSpace = GetColorSpace((ImGearPixelType)imageInfo.PixelType);
                    int[] channelDepths = null;
                    if (colorSpace.ColorChannelCount > 0)
                    {
                        channelDepths = new int[colorSpace.ColorChannelCount];
                    }
                    int channelDepth;
                    // For a row-counting source, 16 bits per pixel is taken as a 12-bit channel
                    // depth instead of 16 divided by the channel count.
                    if (imageInfo.BitsPerPixel == 16 && countRows)
                    {
                        channelDepth = 12;
                    }
                    else
                    {
                        channelDepth = imageInfo.BitsPerPixel / colorSpace.ColorChannelCount;
                    }
                    for (int channel = 0; channel < colorSpace.ColorChannelCount; channel++)
                    {
                        channelDepths[channel] = channelDepth;
                    }
                    // The page is allocated at the reported size before the loop, and each strip's
                    // rows are written into it at the offsets the source gives.
                    page = new ImGearRasterPage(imageInfo.ImageWidth, imageInfo.ImageLength, colorSpace, channelDepths, true);
                    page.DIB.ImageResolution = resolution;
                    page.DIB.Palette = CreatePalette(page.DIB.BitDepth);
                }
                // For row-counting sources the height is reset to zero and incremented for each
                // row written, so it ends up as the number of rows actually received.
                if (countRows)
                {
                    imageInfo.ImageLength = 0;
                }
                uint bytesReceived = 0u;
                // The loop starts from the IMAGEINFO result, which is not XFERDONE, and ends when
                // the source marks the last strip with XFERDONE.
                while (returnCode != TwainEnums.ReturnCode.XFERDONE)
                {
                    // The buffer grows before a strip whenever the next preferredSize bytes would
                    // not fit. Suppose bufferSize is 131072, bytesReceived 100000 and
                    // preferredSize 65536: 165536 exceeds 131072, so bufferSize becomes 262144.
                    // The buffer pointer is then recomputed, since the reallocation may move the
                    // block.
                    if (compressed && bytesReceived + preferredSize > bufferSize)
                    {
                        bufferSize += growStep;
                        compressedBuffer = Marshal.ReAllocHGlobal(compressedBuffer, (IntPtr)bufferSize);
                        buffer = (IntPtr)(compressedBuffer.ToInt64() + bytesReceived);
                    }
                    // Each strip's fields start as all-ones values so that the source overwrites
                    // them. Memory.Length offers exactly preferredSize bytes at buffer, which the
                    // growth check keeps inside the allocation.
                    TwainArgs.ImageMemXferData memoryTransfer = default(TwainArgs.ImageMemXferData);
                    memoryTransfer.Compression = 65535;
                    memoryTransfer.BytesPerRow = uint.MaxValue;
                    memoryTransfer.Columns = uint.MaxValue;
                    memoryTransfer.Rows = uint.MaxValue;
                    memoryTransfer.XOffset = uint.MaxValue;
                    memoryTransfer.YOffset = uint.MaxValue;
                    memoryTransfer.BytesWritten = uint.MaxValue;
                    memoryTransfer.Memory.Flags = 8u;
                    memoryTransfer.Memory.Length = Convert.ToUInt32(preferredSize);
                    memoryTransfer.Memory.TheMem = buffer;
                    returnCode = DsmEntryImageMemXfer(ref appIdentity, ref sourceIdentity, TwainEnums.DataGroup.IMAGE, TwainEnums.DataArgType.IMAGEMEMXFER, TwainEnums.MessageId.GET, ref memoryTransfer);
                    // A cancel raises TwainCancelledError with the extra value 2. SUCCESS and
                    // XFERDONE go on to handle the strip, and any other code goes to
                    // CheckReturnCode.
                    switch (returnCode)
                    {
                        case TwainEnums.ReturnCode.CANCEL:
                            ImGearException.ThrowError(TwainCancelledError, TwainStrings.EnumFieldNames.GetString(1958999612), 2);
                            break;
                        case TwainEnums.ReturnCode.SUCCESS:
                        case TwainEnums.ReturnCode.XFERDONE:
                            break;
                        default:
                            CheckReturnCode(returnCode, TwainStrings.EnumFieldNames.GetString(1958999614), 2, 0);
                            break;
                    }
                    TwainEnums.Compression compression = (TwainEnums.Compression)memoryTransfer.Compression;
                    // The compressed branch runs only when the strip reports a compression and row
                    // counting is off. A compressed strip while row counting goes to the
                    // uncompressed branch, where it fails the compressed check when
                    // ICAP_COMPRESSION was set.
                    if (!countRows && compression != TwainEnums.Compression.NONE)
                    {
                        bool supportedCompression = false;
                        if (compressed)
                        {
                            switch (compression)
                            {
                                case TwainEnums.Compression.GROUP31DEOL:
                                case TwainEnums.Compression.GROUP32D:
                                case TwainEnums.Compression.GROUP4:
                                    supportedCompression = true;
                                    break;
                                default:
                                    ImGearException.ThrowError(TwainError, TwainStrings.StringCatalog.GetString(1958999612), (int)compression);
                                    break;
                            }
                        }
                        // Compressed strips must report BytesPerRow as 0 and use one of the three
                        // CCITT schemes. Otherwise TwainError is raised, carrying the compression
                        // value.
                        if (memoryTransfer.BytesPerRow != 0u || !supportedCompression)
                        {
                            ImGearException.ThrowError(TwainError, TwainStrings.StringResolver.GetString(1958999607), (int)compression);
                        }
                        // A successful strip only appends its bytes and moves the write pointer.
                        // Decoding waits for XFERDONE, when the whole stream is in the buffer.
                        if (returnCode == TwainEnums.ReturnCode.SUCCESS)
                        {
                            bytesReceived += memoryTransfer.BytesWritten;
                            buffer = (IntPtr)(compressedBuffer.ToInt64() + bytesReceived);
                        }
                        else if (returnCode == TwainEnums.ReturnCode.XFERDONE)
                        {
                            bytesReceived += memoryTransfer.BytesWritten;
                            ImGearColorSpace colorSpace = GetColorSpace((ImGearPixelType)imageInfo.PixelType);
                            int[] channelDepths = new int[colorSpace.ColorChannelCount];
                            // The decoded page is bilevel: only the first channel gets a depth of
                            // 1, and the other entries keep their zero default.
                            channelDepths[0] = 1;
                            page = new ImGearRasterPage(imageInfo.ImageWidth, imageInfo.ImageLength, colorSpace, channelDepths, true);
                            // Bit order and pixel flavor are read from the source's current
                            // settings, so the decoder can read the bit order and black/white
                            // sense the source used.
                            ImGearBitOrder bitOrder = (ImGearBitOrder)(long)GetCurrentValue(ImGearCapabilities.ICAP_BITORDERCODES);
                            bool lsbFirst = bitOrder == ImGearBitOrder.LSBFIRST;
                            ImGearPixelFlavor pixelFlavor = (ImGearPixelFlavor)(long)GetCurrentValue(ImGearCapabilities.ICAP_PIXELFLAVOR);
                            bool vanilla = pixelFlavor == ImGearPixelFlavor.VANILLA;
                            CompressionCodecs.CcittDecoder decoder = new CompressionCodecs.CcittDecoder(lsbFirst, vanilla);
                            // The compressed bytes are copied into a managed array and wrapped in
                            // a read-only stream for the decoder.
                            byte[] compressedData = new byte[bytesReceived];
                            Marshal.Copy(compressedBuffer, compressedData, 0, (int)bytesReceived);
                            CoreIO.ImageStream stream = CoreIO.ImageStream.FromBytes(compressedData, 0, (int)bytesReceived, CoreIO.Options.StreamAccess.Read);
                            switch (compression)
                            {
                                case TwainEnums.Compression.GROUP31DEOL:
                                    decoder.DecodeGroup3OneDimensional(stream, 0, page.DIB, imageInfo.ImageLength, 0, false, false, false);
                                    break;
                                case TwainEnums.Compression.GROUP32D:
                                    decoder.DecodeGroup3TwoDimensional(stream, 0, page.DIB, imageInfo.ImageLength, 0);
                                    break;
                                case TwainEnums.Compression.GROUP4:
                                    decoder.DecodeGroup4(stream, 0, page.DIB, imageInfo.ImageLength, 0);
                                    break;
                            }
                            // The resolution is attached here because this page is created only
                            // after the last strip, unlike the uncompressed page.
                            page.DIB.ImageResolution = resolution;
                        }
                    }
                    else
                    {
                        // An uncompressed strip after ICAP_COMPRESSION reported compression raises
                        // TwainError, because no compressed buffer is being filled in that case.
                        if (compressed)
                        {
                            ImGearException.ThrowError(TwainError, TwainStrings.EnumFieldNames.GetString(1958999591));
                        }
                        if (returnCode == TwainEnums.ReturnCode.SUCCESS || returnCode == TwainEnums.ReturnCode.XFERDONE)
                        {
                            // With row counting on, the XFERDONE strip's data is neither copied
                            // nor counted. Otherwise both SUCCESS and XFERDONE strips are written.
                            if (returnCode != TwainEnums.ReturnCode.XFERDONE || !countRows)
                            {
                                // Strips that report zero rows or zero bytes written are skipped.
                                if (memoryTransfer.Rows != 0u && memoryTransfer.BytesWritten != 0u)
                                {
                                    IntPtr rowPointer = buffer;
                                    // Rows are clamped so that a strip never writes past the
                                    // page's last row. With a height of 1000, a YOffset of 990 and
                                    // 20 rows, only 10 rows are written.
                                    if (memoryTransfer.YOffset + memoryTransfer.Rows > page.DIB.Height)
                                    {
                                        memoryTransfer.Rows = (uint)page.DIB.Height - memoryTransfer.YOffset;
                                    }
                                    int columns = (int)memoryTransfer.Columns;
                                    int channelCount = page.DIB.ChannelCount;
                                    int bitsPerChannel = page.DIB.BitsPerChannel;
                                    // rowBytes holds one raw row of BytesPerRow bytes. rowValues
                                    // holds the row's samples, columns times channels of them, in
                                    // an array typed by bits per channel: 100 columns of 8-bit RGB
                                    // need 300 bytes.
                                    byte[] rowBytes = new byte[memoryTransfer.BytesPerRow];
                                    Array rowValues = null;
                                    switch (bitsPerChannel)
                                    {
                                        case 8:
                                            rowValues = new byte[columns * channelCount];
                                            break;
                                        case 16:
                                            rowValues = new short[columns * channelCount];
                                            break;
                                        case 32:
                                            rowValues = new int[columns * channelCount];
                                            break;
                                    }
                                    for (uint row = 0u; row < memoryTransfer.Rows; row++)
                                    {
                                        // 1-bit and 4-bit rows are packed, so they are unpacked to
                                        // one byte per sample first. Deeper rows are copied as is,
                                        // capped at the smaller of the row length and the samples'
                                        // size in bytes.
                                        switch (page.DIB.ChannelDepths[0])
                                        {
                                            case 1:
                                                Marshal.Copy(rowPointer, rowBytes, 0, (int)memoryTransfer.BytesPerRow);
                                                PixelConversion.BitUnpacker.UnpackOneBit(rowBytes, 0, (byte[])rowValues, 0, columns);
                                                break;
                                            case 4:
                                                Marshal.Copy(rowPointer, rowBytes, 0, (int)memoryTransfer.BytesPerRow);
                                                PixelConversion.BitUnpacker.UnpackFourBit(rowBytes, 0, (byte[])rowValues, 0, columns);
                                                break;
                                            default:
                                                Marshal.Copy(rowPointer, rowBytes, 0, (int)memoryTransfer.BytesPerRow);
                                                Buffer.BlockCopy(rowBytes, 0, rowValues, 0, Math.Min(rowBytes.Length, Buffer.ByteLength(rowValues)));
                                                break;
                                        }
                                        // Samples are read at column times channelCount plus
                                        // channel, so each pixel's channels are assumed to be
                                        // interleaved within the row.
                                        ImGearPixelArray pixels = new ImGearPixelArray(columns, channelCount, bitsPerChannel);
                                        for (int column = 0; column < columns; column++)
                                        {
                                            for (int channel = 0; channel < channelCount; channel++)
                                            {
                                                int valueIndex = column * channelCount + channel;
                                                switch (bitsPerChannel)
                                                {
                                                    case 8:
                                                        pixels[column, channel] = ((byte[])rowValues)[valueIndex];
                                                        break;
                                                    case 16:
                                                        pixels[column, channel] = ((short[])rowValues)[valueIndex];
                                                        break;
                                                    case 32:
                                                        pixels[column, channel] = ((int[])rowValues)[valueIndex];
                                                        break;
                                                }
                                            }
                                        }
                                        // Each row is written at the strip's XOffset and at
                                        // YOffset plus the row's index within the strip.
                                        page.DIB.UpdateRowFrom((int)memoryTransfer.XOffset, (int)(memoryTransfer.YOffset + row), pixels);
                                        // The pointer advances by BytesPerRow rather than by the
                                        // unpacked size, so any padding the source adds at the end
                                        // of a row is skipped.
                                        rowPointer = (IntPtr)(rowPointer.ToInt64() + memoryTransfer.BytesPerRow);
                                        if (countRows)
                                        {
                                            imageInfo.ImageLength++;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                // Cropping to the counted height removes the unfilled rows below the last received
                // row.
                if (countRows)
                {
                    ImageGear.Processing.ImGearProcessing.Crop(page, 0, 0, imageInfo.ImageWidth, imageInfo.ImageLength);
                }
            }
            finally
            {
                // Only the uncompressed buffer is freed through buffer. In compressed mode buffer
                // points inside compressedBuffer, so only compressedBuffer itself is freed.
                if (!compressed && buffer != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(buffer);
                }
                if (compressedBuffer != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(compressedBuffer);
                }
            }
            return page;
        }

        /// <summary>
        /// Tells the source to drop all remaining transfers and sets transferCancelled.
        /// ProcessEvents then raises TwainAbortedError once its loop ends.
        /// </summary>
        private void ResetPendingTransfers()
        {
            TwainArgs.PendingXfersData pending = default(TwainArgs.PendingXfersData);
            pending.Count = 0;
            TwainEnums.ReturnCode returnCode = DsmEntryPendingXfers(ref appIdentity, ref sourceIdentity, TwainEnums.DataGroup.CONTROL, TwainEnums.DataArgType.PENDINGXFERS, TwainEnums.MessageId.RESET, ref pending);
            CheckReturnCode(returnCode, TwainStrings.ValueFieldNames.GetString(1958999611), 0, 0);
            transferCancelled = true;
        }

        /// <summary>
        /// Pulls images until the source reports none pending. ENDXFER after each page updates
        /// pending.Count, which ends the loop. A page event handler can stop the run, and any
        /// exception ends and resets the transfers and disables the source before it is rethrown.
        /// </summary>
        private void TransferPages(ImGearDocument document)
        {
            TwainArgs.PendingXfersData pending = default(TwainArgs.PendingXfersData);
            pending.Count = 0;
            ushort pageNumber = 1;
            try
            {
                // The flag is cleared at the start of a run so that only a cancel during this run
                // makes ProcessEvents raise TwainAbortedError.
                transferCancelled = false;
                do
                {
                    // A BeforePage cancel resets the pending transfers before this page's transfer
                    // starts, so none of its data is read.
                    if (BeforePage != null)
                    {
                        ImGearTWAINBeforePageEventArgs beforeArgs = new ImGearTWAINBeforePageEventArgs(pageNumber);
                        BeforePage(this, beforeArgs);
                        if (beforeArgs.CancelScanning)
                        {
                            ResetPendingTransfers();
                            break;
                        }
                    }
                    // A null page from a file transfer is still added to the document when one is
                    // given.
                    ImGearPage page = TransferImage(pageNumber);
                    if (document != null)
                    {
                        document.Pages.Add(page);
                    }
                    // ENDXFER must follow every transfer, because it closes the current image and
                    // returns the number still pending in pending.Count.
                    TwainEnums.ReturnCode returnCode = DsmEntryPendingXfers(ref appIdentity, ref sourceIdentity, TwainEnums.DataGroup.CONTROL, TwainEnums.DataArgType.PENDINGXFERS, TwainEnums.MessageId.ENDXFER, ref pending);
                    CheckReturnCode(returnCode, TwainStrings.EnumFieldNames.GetString(1958999603), 0, 0);
                    if (AfterPage != null)
                    {
                        int remaining = pending.Count;
                        // A pending count of 65535 is reported to AfterPage as -1, meaning the
                        // remaining number is not known.
                        if (remaining == 65535)
                        {
                            remaining = -1;
                        }
                        ImGearTWAINAfterPageEventArgs afterArgs = new ImGearTWAINAfterPageEventArgs(pageNumber, remaining, page);
                        AfterPage(this, afterArgs);
                        // Cancelling from AfterPage has an effect only when transfers remain. When
                        // the last page was just transferred, the loop ends normally and no abort
                        // is raised.
                        if (afterArgs.CancelScanning && remaining != 0)
                        {
                            ResetPendingTransfers();
                            break;
                        }
                    }
                    // Page numbers are 1-based and count each transfer, including file transfers
                    // that produced no page object.
                    pageNumber++;
                } while (pending.Count != 0);
            }
            catch (Exception ex)
            {
                // ENDXFER and RESET are sent on the error path with their results ignored, so the
                // source is left with no transfer pending before it is disabled.
                DsmEntryPendingXfers(ref appIdentity, ref sourceIdentity, TwainEnums.DataGroup.CONTROL, TwainEnums.DataArgType.PENDINGXFERS, TwainEnums.MessageId.ENDXFER, ref pending);
                DsmEntryPendingXfers(ref appIdentity, ref sourceIdentity, TwainEnums.DataGroup.CONTROL, TwainEnums.DataArgType.PENDINGXFERS, TwainEnums.MessageId.RESET, ref pending);
                DisableSource();
                throw ex;
            }
        }

        /// <summary>
        /// Runs the message loop while the source is enabled. Every message is first offered to the
        /// manager, and only messages the source does not claim are translated and dispatched to
        /// the application's windows. The loop ends when a transfer, close or cancel event disables
        /// the source.
        /// </summary>
        private void ProcessEvents(ImGearDocument document)
        {
            // One unmanaged block, sized for the event record, is both the buffer GetMessage fills
            // and the event pointer given to the manager. Each message therefore reaches the
            // source unchanged.
            IntPtr message = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(TwainStrings.EventRecord)));
            TwainArgs.EventMessage twainEvent = default(TwainArgs.EventMessage);
            twainEvent.pEvent = message;
            try
            {
                // Nothing except DisableSource ends this loop, so the loop returns only through a
                // source event or an exception.
                while (sourceEnabled)
                {
                    // GetMessage with a zero window handle and zero filters receives every message
                    // for this thread.
                    if (GetMessage(message, IntPtr.Zero, 0u, 0u) != 0)
                    {
                        twainEvent.TWMessage = 0;
                        TwainEnums.ReturnCode returnCode = DsmEntryEvent(ref appIdentity, ref sourceIdentity, TwainEnums.DataGroup.CONTROL, TwainEnums.DataArgType.EVENT, TwainEnums.MessageId.PROCESSEVENT, ref twainEvent);
                        // DSEVENT means the source took the message. It is then not dispatched,
                        // and the source's own message id is acted on.
                        if (returnCode == TwainEnums.ReturnCode.DSEVENT)
                        {
                            switch ((TwainEnums.MessageId)twainEvent.TWMessage)
                            {
                                // A ready transfer pulls every pending page, then disables the
                                // source, which ends the loop. When TransferPages throws, it has
                                // already disabled the source.
                                case TwainEnums.MessageId.XFERREADY:
                                    TransferPages(document);
                                    DisableSource();
                                    break;
                                case TwainEnums.MessageId.CLOSEDSOK:
                                    DisableSource();
                                    break;
                                // A close request from the source, for example from its own
                                // dialog, counts as a user cancel and raises TwainCancelledError
                                // after disabling.
                                case TwainEnums.MessageId.CLOSEDSREQ:
                                    DisableSource();
                                    ImGearException.ThrowError(TwainCancelledError, TwainStrings.EnumFieldNames.GetString(1958999602));
                                    break;
                            }
                            continue;
                        }
                        // Messages the source did not claim are dispatched normally, so the
                        // application's windows stay responsive during the scan.
                        TranslateMessage(message);
                        DispatchMessage(message);
                    }
                }
            }
            finally
            {
                Marshal.FreeHGlobal(message);
            }
            // The abort is raised only after the message buffer is freed, and the flag is cleared
            // first so the next acquisition starts clean.
            if (transferCancelled)
            {
                transferCancelled = false;
                ImGearException.ThrowError(TwainAbortedError, TwainStrings.StringCatalog.GetString(1958999603));
            }
        }

        /// <summary>
        /// Asks for ICAP_IMAGEFILEFORMAT with GET and reports whether the given type appears among
        /// the values. An enumeration is searched item by item, a single value is compared
        /// directly, and other container types answer false.
        /// </summary>
        private bool IsFileFormatSupported(TwainEnums.FileType fileType)
        {
            bool supported = false;
            ImGearCap capability = GetCapability(ImGearCapabilities.ICAP_IMAGEFILEFORMAT, ImGearMessages.GET);
            switch (capability.ContainerType)
            {
                case ImGearContainerType.ENUMERATION:
                    {
                        ImGearCapEnumeration formats = (ImGearCapEnumeration)capability;
                        for (int index = 0; index < formats.Count; index++)
                        {
                            if (fileType == (TwainEnums.FileType)Convert.ToInt32(formats[index]))
                            {
                                supported = true;
                                break;
                            }
                        }
                    }
                    break;
                case ImGearContainerType.ONEVALUE:
                    {
                        ImGearCapOneValue format = (ImGearCapOneValue)capability;
                        if (fileType == (TwainEnums.FileType)Convert.ToInt32(format.Value))
                        {
                            supported = true;
                        }
                    }
                    break;
            }
            return supported;
        }

        /// <summary>
        /// Reads a boolean capability and reports whether it is true. A capability whose value type
        /// is not boolean raises TwainError. A value not returned as a single value counts as
        /// false.
        /// </summary>
        private bool IsCapabilitySet(ImGearCapabilities id)
        {
            if (TwainEnums.ItemType.BOOL != ImGearCap.GetCapabilityValueType(id))
            {
                ImGearException.ThrowError(TwainError, TwainStrings.StringCatalog.GetString(1958999602) + id.ToString() + TwainStrings.StringCatalog.GetString(1958999601));
            }
            bool value = false;
            ImGearCap capability = GetCapability(id, ImGearMessages.GET);
            if (capability.ContainerType == ImGearContainerType.ONEVALUE)
            {
                value = (bool)(capability as ImGearCapOneValue).Value;
            }
            return value;
        }

        /// <summary>
        /// Builds the file name for one page. A base name ending in the catalog suffix gets a
        /// numbered name with an extension from the format. Any other base name is used as is or
        /// gets the page number before its extension. Numbered names are deleted before use, so
        /// each transfer writes a fresh file.
        /// </summary>
        private string BuildFileName(string baseName, ImGearFormats format, int pageNumber, bool separatePages)
        {
            string fileName = string.Empty;
            string extension = string.Empty;
            if (baseName.EndsWith(TwainStrings.StringResolver.GetString(1958999606)))
            {
                try
                {
                    // Any exception from looking up the filter leaves the extension empty, which
                    // selects the fallback extension below.
                    extension = ImGearFileFormats.Filters.Get(format).DefaultExtension;
                }
                catch
                {
                }
                if (extension != string.Empty)
                {
                    // Only the text before the first ';' is kept, and its first two characters are
                    // then dropped. A DefaultExtension of "*.tif;*.tiff" would become "*.tif" and
                    // then "tif".
                    int separatorIndex = extension.IndexOf(';');
                    if (separatorIndex > 0)
                    {
                        extension = extension.Substring(0, separatorIndex);
                    }
                    extension = extension.Substring(2);
                }
                else
                {
                    extension = TwainStrings.ValueFieldNames.GetString(1958999610);
                }
                // The catalog format string combines the base name, the page number and the
                // extension.
                fileName = string.Format(TwainStrings.StringCatalog.GetString(1958999600), baseName, pageNumber, extension);
                // File.Delete does nothing when the file does not exist, so this only clears an
                // earlier file of the same name.
                File.Delete(fileName);
            }
            else
            {
                // && binds tighter than ||: the base name is kept when a multi-page format is not
                // saved separately, or whenever no AcquireToFile call is running. Outside
                // AcquireToFile every page therefore reuses one name.
                bool multiPageFormat = Array.IndexOf(MultiPageFormats, format) >= 0;
                if (multiPageFormat && !separatePages || !scanFileSettings.MultiPageScan)
                {
                    fileName = baseName;
                }
                else
                {
                    // Otherwise the page number goes between the name and its extension.
                    // "C:\scans\doc.png" for page 3 becomes the directory, a catalog separator
                    // string, "doc3" and ".png".
                    extension = Path.GetExtension(baseName);
                    string nameWithoutExtension = Path.GetFileNameWithoutExtension(baseName);
                    string directoryName = Path.GetDirectoryName(baseName);
                    fileName = directoryName + TwainStrings.StringCatalog.GetString(1958999607) + nameWithoutExtension + pageNumber + extension;
                    File.Delete(fileName);
                }
            }
            return fileName;
        }

        /// <summary>
        /// Builds the palette for a page allocated up front, from the source's current pixel type
        /// and flavor. Black-and-white and gray pixels get a gray ramp, palette pixels get the
        /// source's own table, and RGB gets none. Any error during this falls back to a reversed
        /// gray ramp of the same depth.
        /// </summary>
        private ImGearRGBQuad[] CreatePalette(int bitDepth)
        {
            ImGearRGBQuad[] palette = null;
            try
            {
                ImGearPixelType pixelType = (ImGearPixelType)(long)GetCurrentValue(ImGearCapabilities.ICAP_PIXELTYPE);
                ImGearPixelFlavor pixelFlavor = (ImGearPixelFlavor)(long)GetCurrentValue(ImGearCapabilities.ICAP_PIXELFLAVOR);
                switch (pixelType)
                {
                    // Black-and-white pixels must be 1 bit deep, and any other depth raises an
                    // error, which the catch turns into the fallback palette.
                    case ImGearPixelType.BW:
                        if (bitDepth != 1)
                        {
                            ImGearException.ThrowError(TwainError, TwainStrings.ValueFieldNames.GetString(1958999609), (int)pixelType, bitDepth);
                        }
                        // Chocolate flavor maps zero to black, while vanilla flavor reverses the
                        // gray ramp so that zero is white.
                        if (pixelFlavor != ImGearPixelFlavor.VANILLA)
                        {
                            palette = PaletteUtilities.Palettes.CreateGrayPalette(bitDepth);
                        }
                        else
                        {
                            palette = PaletteUtilities.Palettes.CreateReversedGrayPalette(bitDepth);
                        }
                        break;
                    case ImGearPixelType.GRAY:
                        // Gray pixels may use any depth except 24. The ramp's direction depends on
                        // the pixel flavor just as for black-and-white.
                        if (bitDepth == 24)
                        {
                            ImGearException.ThrowError(TwainError, TwainStrings.EnumFieldNames.GetString(1958999601), (int)pixelType, bitDepth);
                        }
                        if (pixelFlavor != ImGearPixelFlavor.VANILLA)
                        {
                            palette = PaletteUtilities.Palettes.CreateGrayPalette(bitDepth);
                        }
                        else
                        {
                            palette = PaletteUtilities.Palettes.CreateReversedGrayPalette(bitDepth);
                        }
                        break;
                    case ImGearPixelType.PALETTE:
                        if (bitDepth == 24)
                        {
                            ImGearException.ThrowError(TwainError, TwainStrings.StringCatalog.GetString(1958999606), (int)pixelType, bitDepth);
                        }
                        // The source's 8-bit palette is fetched. It must be of type 0 and hold
                        // exactly as many colors as the page's depth allows, or an error is
                        // raised.
                        TwainArgs.ColorPalette devicePalette = default(TwainArgs.ColorPalette);
                        TwainEnums.ReturnCode returnCode = DsmEntryPalette(ref appIdentity, ref sourceIdentity, TwainEnums.DataGroup.IMAGE, TwainEnums.DataArgType.PALETTE8, TwainEnums.MessageId.GET, ref devicePalette);
                        CheckReturnCode(returnCode, TwainStrings.StringResolver.GetString(1958999605), 0, 0);
                        if (devicePalette.PaletteType != 0)
                        {
                            ImGearException.ThrowError(TwainError, TwainStrings.ValueFieldNames.GetString(1958999608), (int)devicePalette.PaletteType);
                        }
                        // A zero color count means the depth has no palette size, and this case
                        // raises an error before the count comparison below.
                        int colorCount = PaletteUtilities.Palettes.GetColorCount(bitDepth);
                        if (colorCount == 0)
                        {
                            ImGearException.ThrowError(TwainError, TwainStrings.EnumFieldNames.GetString(1958999600), (int)devicePalette.PaletteType, bitDepth);
                        }
                        if (devicePalette.NumColors != colorCount)
                        {
                            ImGearException.ThrowError(TwainError, TwainStrings.StringCatalog.GetString(1958999605), colorCount, (int)devicePalette.NumColors);
                        }
                        // Each color is stored at the index the source gives it, so the source may
                        // list colors in any order. An index outside the table throws and leads to
                        // the fallback palette.
                        palette = new ImGearRGBQuad[colorCount];
                        for (int colorIndex = 0; colorIndex < colorCount; colorIndex++)
                        {
                            palette[devicePalette.Colors[colorIndex].Index].Red = devicePalette.Colors[colorIndex].Channel1;
                            palette[devicePalette.Colors[colorIndex].Index].Green = devicePalette.Colors[colorIndex].Channel2;
                            palette[devicePalette.Colors[colorIndex].Index].Blue = devicePalette.Colors[colorIndex].Channel3;
                        }
                        break;
                    // RGB pages need no palette, so a null palette is returned for a 24-bit depth.
                    case ImGearPixelType.RGB:
                        if (bitDepth != 24)
                        {
                            ImGearException.ThrowError(TwainError, TwainStrings.ValueFieldNames.GetString(1958999609), (int)pixelType, bitDepth);
                        }
                        break;
                    default:
                        ImGearException.ThrowError(TwainError, TwainStrings.ValueFieldNames.GetString(1958999615), (int)pixelType);
                        break;
                }
            }
            catch
            {
                // Every error inside the try, including failed capability reads and errors raised
                // deliberately above, ends here. CreatePalette therefore never throws to
                // TransferMemory.
                palette = PaletteUtilities.Palettes.CreateReversedGrayPalette(bitDepth);
            }
            return palette;
        }

        /// <summary>
        /// Maps the source's pixel type to a color space. An unsupported pixel type raises
        /// TwainError instead of returning the default space.
        /// </summary>
        private ImGearColorSpace GetColorSpace(ImGearPixelType pixelType)
        {
            ImGearColorSpace colorSpace = new ImGearColorSpace(ColorSpaceDefault);
            switch (pixelType)
            {
                case ImGearPixelType.GRAY:
                    colorSpace.Value = ColorSpaceGray;
                    break;
                case ImGearPixelType.CMY:
                    colorSpace.Value = ColorSpaceCmy;
                    break;
                case ImGearPixelType.CMYK:
                    colorSpace.Value = ColorSpaceCmyk;
                    break;
                case ImGearPixelType.PALETTE:
                    colorSpace.Value = ColorSpaceIndexed;
                    break;
                case ImGearPixelType.CIEXYZ:
                    colorSpace.Value = ColorSpaceCieXyz;
                    break;
                // Black-and-white maps to the indexed space, not gray, so that a 1-bit page
                // carries the palette CreatePalette builds for it.
                case ImGearPixelType.BW:
                    colorSpace.Value = ColorSpaceIndexed;
                    break;
                case ImGearPixelType.YUV:
                    colorSpace.Value = ColorSpaceYuv;
                    break;
                case ImGearPixelType.RGB:
                    colorSpace.Value = ColorSpaceRgb;
                    break;
                default:
                    ImGearException.ThrowError(TwainError, TwainStrings.ValueFieldNames.GetString(1958999615), (int)pixelType);
                    break;
            }
            return colorSpace;
        }

        /// <summary>
        /// Converts the reported resolution into exact fractions and tags them with a unit based on
        /// the source's current ICAP_UNITS setting. Twips, picas and points are rescaled to inches.
        /// </summary>
        private ImGearResolution GetResolution(TwainArgs.ImageInfoData imageInfo)
        {
            ImGearResolution resolution = default(ImGearResolution);
            int numerator, denominator;
            // Each axis is converted on its own, and the numerator and denominator are stored
            // separately so no precision is lost to rounding.
            FixedToFraction(imageInfo.XResolution, out numerator, out denominator);
            resolution.XNumerator = numerator;
            resolution.XDenominator = denominator;
            FixedToFraction(imageInfo.YResolution, out numerator, out denominator);
            resolution.YNumerator = numerator;
            resolution.YDenominator = denominator;
            // Units are read at the time of the transfer, because the resolution in the image
            // information is expressed in the source's current unit.
            ImGearUnits units = (ImGearUnits)(long)GetCurrentValue(ImGearCapabilities.ICAP_UNITS);
            switch (units)
            {
                // Inch and centimetre resolutions already match the page's unit, so only the unit
                // tag is set.
                case ImGearUnits.INCHES:
                    resolution.Units = ResolutionUnitsInch;
                    break;
                case ImGearUnits.TWIPS:
                    // Twips are 1/1440 inch. Multiplying the numerator by 1440 turns dots per
                    // twip into dots per inch while keeping the fraction exact, so 1/1 becomes
                    // 1440/1 inch-based.
                    resolution.XNumerator *= 1440;
                    resolution.YNumerator *= 1440;
                    resolution.Units = ResolutionUnitsInch;
                    break;
                // Pixel units have no physical size, so the resolution is kept but marked as
                // having no unit. Units not listed here keep the zero default, which is the same
                // value as ResolutionUnitsNone.
                case ImGearUnits.PIXELS:
                    resolution.Units = ResolutionUnitsNone;
                    break;
                case ImGearUnits.CENTIMETERS:
                    resolution.Units = ResolutionUnitsCentimeter;
                    break;
                case ImGearUnits.PICAS:
                    // A pica is 1/6 inch, so scaling the numerator by 6 re-expresses dots per
                    // pica as dots per inch. For example, 50/1 per pica becomes 300/1 per inch.
                    resolution.XNumerator *= 6;
                    resolution.YNumerator *= 6;
                    resolution.Units = ResolutionUnitsInch;
                    break;
                case ImGearUnits.POINTS:
                    // A point is 1/72 inch. Scaling the numerator by 72 gives dots per inch
                    // without losing precision in the denominator.
                    resolution.XNumerator *= 72;
                    resolution.YNumerator *= 72;
                    resolution.Units = ResolutionUnitsInch;
                    break;
            }
            return resolution;
        }

        /// <summary>
        /// Turns a 16.16 fixed-point number into a fraction. With a fractional part it is (whole
        /// shifted left 16 plus fraction) over 65536; without one it is whole over 1.
        /// </summary>
        private void FixedToFraction(TwainEnums.FixedNumber value, out int numerator, out int denominator)
        {
            // For 300.5, Whole is 300 and Frac is 32768, giving 19693568/65536. For 300.0 the
            // result is 300/1.
            if (value.Frac != 0)
            {
                numerator = (value.Whole << 16) + value.Frac;
                denominator = 65536;
            }
            else
            {
                numerator = value.Whole;
                denominator = 1;
            }
        }

        /// <summary>
        /// Returns quietly on SUCCESS. For any other code it asks the source for its condition. A
        /// zero condition counts as no error, and a known condition's text is appended before
        /// raising TwainError with the two extra values.
        /// </summary>
        private void CheckReturnCode(TwainEnums.ReturnCode returnCode, string message, int firstValue, int secondValue)
        {
            if (returnCode == TwainEnums.ReturnCode.SUCCESS)
            {
                return;
            }
            bool hasCondition;
            // When the status query itself fails, hasCondition stays true and the description
            // stays null, so the error is raised with only the caller's message.
            string condition = GetStatusDescription(out hasCondition);
            if (!hasCondition)
            {
                return;
            }
            // The description is null for condition codes GetConditionDescription does not list,
            // and in that case the message goes out without an appended condition.
            if (condition != null)
            {
                message = message + TwainStrings.StringCatalog.GetString(1958999604) + condition;
            }
            ImGearException.ThrowError(TwainError, message, firstValue, secondValue);
        }

        /// <summary>
        /// Sends STATUS GET to the current source. It reports whether a nonzero condition is
        /// pending and, when there is one, returns its description.
        /// </summary>
        private string GetStatusDescription(out bool hasCondition)
        {
            // hasCondition starts as true, so a failed status query is treated as an error rather
            // than as success.
            hasCondition = true;
            string description = null;
            TwainStructs.StatusData status = default(TwainStructs.StatusData);
            TwainEnums.ReturnCode returnCode = DsmEntryStatus(ref appIdentity, ref sourceIdentity, TwainEnums.DataGroup.CONTROL, TwainEnums.DataArgType.STATUS, TwainEnums.MessageId.GET, ref status);
            if (returnCode == TwainEnums.ReturnCode.SUCCESS)
            {
                if (status.ConditionCode != 0)
                {
                    description = GetConditionDescription((TwainEnums.ConditionCode)status.ConditionCode);
                }
                else
                {
                    hasCondition = false;
                }
            }
            return description;
        }

        /// <summary>
        /// Maps each known TWAIN condition code to a catalog message. Codes not listed return null.
        /// </summary>
        private string GetConditionDescription(TwainEnums.ConditionCode conditionCode)
        {
            string description = null;
            switch (conditionCode)
            {
                case TwainEnums.ConditionCode.BUMMER:
                    description = TwainStrings.ValueFieldNames.GetString(1958999614);
                    break;
                case TwainEnums.ConditionCode.LOWMEMORY:
                    description = TwainStrings.EnumFieldNames.GetString(1958999607);
                    break;
                case TwainEnums.ConditionCode.NODS:
                    description = TwainStrings.StringCatalog.GetString(1958999563);
                    break;
                case TwainEnums.ConditionCode.MAXCONNECTIONS:
                    description = TwainStrings.StringResolver.GetString(1958999604);
                    break;
                case TwainEnums.ConditionCode.OPERATIONERROR:
                    description = TwainStrings.ValueFieldNames.GetString(1958999613);
                    break;
                case TwainEnums.ConditionCode.BADCAP:
                    description = TwainStrings.ValueFieldNames.GetString(1958999612);
                    break;
                case TwainEnums.ConditionCode.BADPROTOCOL:
                    description = TwainStrings.ValueFieldNames.GetString(1958999603);
                    break;
                case TwainEnums.ConditionCode.BADVALUE:
                    description = TwainStrings.ValueFieldNames.GetString(1958999602);
                    break;
                case TwainEnums.ConditionCode.SEQERROR:
                    description = TwainStrings.ValueFieldNames.GetString(1958999601);
                    break;
                case TwainEnums.ConditionCode.BADDEST:
                    description = TwainStrings.ValueFieldNames.GetString(1958999600);
                    break;
                case TwainEnums.ConditionCode.CAPUNSUPPORTED:
                    description = TwainStrings.ValueFieldNames.GetString(1958999606);
                    break;
                case TwainEnums.ConditionCode.CAPBADOPERATION:
                    description = TwainStrings.ValueFieldNames.GetString(1958999605);
                    break;
                case TwainEnums.ConditionCode.CAPSEQERROR:
                    description = TwainStrings.ValueFieldNames.GetString(1958999604);
                    break;
                case TwainEnums.ConditionCode.DENIED:
                    description = TwainStrings.ValueFieldNames.GetString(1958999562);
                    break;
                case TwainEnums.ConditionCode.FILEEXISTS:
                    description = TwainStrings.ValueFieldNames.GetString(1958999561);
                    break;
                case TwainEnums.ConditionCode.FILENOTFOUND:
                    description = TwainStrings.ValueFieldNames.GetString(1958999560);
                    break;
                case TwainEnums.ConditionCode.NOTEMPTY:
                    description = TwainStrings.ValueFieldNames.GetString(1958999567);
                    break;
                case TwainEnums.ConditionCode.PAPERJAM:
                    description = TwainStrings.ValueFieldNames.GetString(1958999566);
                    break;
                case TwainEnums.ConditionCode.PAPERDOUBLEFEED:
                    description = TwainStrings.ValueFieldNames.GetString(1958999565);
                    break;
                case TwainEnums.ConditionCode.FILEWRITEERROR:
                    description = TwainStrings.ValueFieldNames.GetString(1958999564);
                    break;
                case TwainEnums.ConditionCode.CHECKDEVICEONLINE:
                    description = TwainStrings.ValueFieldNames.GetString(1958999555);
                    break;
            }
            return description;
        }

        #region Structures for internal use

        /// <summary>
        /// Holds the target that AcquireToFile sets for the length of one acquisition: base file
        /// name, format, and whether pages get numbered names.
        /// </summary>
        private struct ScanFileSettings
        {
            /// <summary>
            /// An empty string means no target is set. TransferImage compares against string.Empty,
            /// which is why the constructor and AcquireToFile's finally block write an empty string
            /// rather than null.
            /// </summary>
            public string FileName;
            public ImGearFormats FileFormat;
            public bool MultiPageScan;
        }

        #endregion
    }
}
