// Stand-in for the MaterialDesignThemes package (not served here), written from the client's calls:
// only the icon names the client names in its .cs and .xaml files, and no icon artwork.
namespace MaterialDesignThemes.Wpf;

/// <summary>
/// Icon names used by the client (by name only; the values are not the real package's numbering).
/// </summary>
public enum PackIconKind
{
    /// <summary>
    /// The real package's PackIconKind holds several thousand icon names. A name it has but this
    /// list lacks will not compile in C# and will not load in XAML here, where the real package
    /// would draw the icon.
    /// </summary>
    Account = 10000, AccountAlertOutline, AccountBoxOutline, AccountOutline, AccountPlus,
    AccountRemove, AccountTie, Alert, AlertCircleOutline, AlertOutline, AlignHorizontalCenter,
    AlignHorizontalLeft, AlignHorizontalRight, AlignVerticalBottom, AlignVerticalCenter,
    AlignVerticalTop, ArrangeBringForward, ArrangeSendBackward, ArrowCollapseHorizontal, ArrowDown,
    ArrowExpandHorizontal, ArrowLeft, ArrowLeftRight, ArrowRight, ArrowUp, Attachment,
    BackupRestore, BankTransfer, Barcode, BarcodeScan, Bookshelf, Broom, CalendarCheckOutline,
    CalendarRange, CalendarRemoveOutline, CancelCircleOutline, Cash, CashCheck, CashPlus,
    CashRegister, CashRemove, Cellphone, CellphoneMessage, ChartLineVariant, Check, CheckBold,
    CheckCircle, CheckCircleOutline, CheckboxMarkedCircle, CheckboxMarkedCircleOutline, ChevronDown,
    ChevronRight, ClipboardList, Clock, Close, CloseBoxOutline, CloseCircle, CloseThick, CloudCheck,
    CloudDownload, CloudOffOutline, CloudUpload, CloudUploadOutline, CogOutline, ContentCopy,
    ContentDuplicate, ContentSave, ContentSaveOutline, CreditCardOutline, Crosshairs, CurrencyTry,
    DatabaseAlertOutline, DatabaseCheckOutline, DatabaseExport, Delete, DeleteForeverOutline,
    DeleteOutline, DeleteSweep, DesktopTowerOutline, DotsHorizontal, DotsVertical,
    DotsVerticalCircle, EmailOutline, Export, Eye, FileCode, FileCodeOutline, FileDocumentBox,
    FileDocumentMultipleOutline, FileDocumentOutline, FileExcel, FitToScreen, FlipToBack,
    FlipToFront, FolderImage, FolderOpenOutline, FolderSearchOutline, FormTextbox,
    FormatAlignBottom, FormatAlignCenter, FormatAlignLeft, FormatAlignMiddle, FormatAlignRight,
    FormatAlignTop, FormatHorizontalAlignCenter, FormatText, FormatTitle, GoogleDrive,
    HeadRemoveOutline, HeadSyncOutline, Headset, HeadsetMic, Heart, HelpBox, HelpCircle,
    HelpCircleOutline, History, Image, ImageEdit, ImageOutline, ImagePlus, Import, Infinity,
    Information, InformationOutline, Invoice, KeyAdd, KeyboardReturn, LabelMultipleOutline,
    LanConnect, Link, LinkOff, LockClockVariant, Login, Logout, LogoutVariant, Magnify,
    MessageTextOutline, Minus, MinusBoxMultipleOutline, MinusThick, Monitor, MonitorEye,
    MonitorMultiple, MonitorOff, MonitorScreenshot, Numeric, OfficeBuilding, Package,
    PackageVariantClosedRemove, Paperclip, PencilOutline, Percent, Plus, PlusBoxMultipleOutline,
    PlusCircleOutline, Pound, PriceTag, Printer, PrinterOutline, Receipt, ReceiptText,
    ReceiptTextOutline, Redo, Refresh, Reload, RenameBox, ResizeBottomRight, Restart, Restore,
    Rocket, Scale, ScaleBalance, Send, SendOutline, Shape, ShieldAlert, ShieldCheck, ShieldCog,
    ShieldKey, ShieldLock, ShuffleVariant, Sparkle, SquareOutline, Storefront, StorefrontOutline,
    SwapHorizontal, Sync, TableArrowRight, TableEye, Tag, TagArrowDown, TagArrowUp, TagEdit,
    TagOutline, Telephone, Tick, TimelineText, TimerSand, TimerSandComplete, TimerSandEmpty,
    TrashCanOutline, Truck, TruckOutline, Undo, UpdateCacheOutline, UsbFlashDrive,
    ViewDashboardEditOutline, ViewGridPlus, WebBox, Weight, WhatsApp, Wrench
}
