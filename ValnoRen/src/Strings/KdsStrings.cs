/*
 * Exposes a fixed set of UI strings as static members, each of which reads its text from one
 * shared GarvoraStringTable by a string key. The table is built once from this assembly and passed
 * to GarvoraStrings.Register by a module initializer when the module loads, before any accessor
 * can be read. Entries without placeholders are read-only properties that call Table.Get. Entries
 * with placeholders are methods that pass their arguments either to FormatPositional or, as named
 * pairs, to Format. The same keys are also published as constants in Keys and as literals in
 * AllKeys, and the three lists are written out by hand, so adding or renaming an entry means
 * editing all three.
 */
using Garvora.UI.Localization;

namespace ValnoRen.Strings;

/// <summary>
/// Typed accessors for the kds string table.
/// </summary>
public static class KdsStrings
{
    /// <summary>
    /// Created during static field initialization of KdsStrings and never reassigned, so every
    /// accessor, every formatter and the registration share this one instance. The first argument
    /// passes the assembly that contains this class. The second argument spells out the namespace
    /// and class name as a plain string, which the compiler does not check, so moving or renaming
    /// the class leaves this text unchanged until it is edited by hand. The third argument is
    /// passed as it stands.
    /// </summary>
    public static readonly GarvoraStringTable Table = new(
        typeof(KdsStrings).Assembly, "ValnoRen.Strings.KdsStrings", "kds");

    /// <summary>
    /// The runtime calls a method carrying this attribute once, when the module is loaded and
    /// before other code in the module runs. The method must stay static, parameterless,
    /// void-returning, non-generic and at least internal, or the build fails. Reading Table here
    /// forces KdsStrings' static fields to be initialized first, so Register never receives an
    /// unset field. Because registration needs no caller, other code does not have to touch
    /// KdsStrings before GarvoraStrings can see the table.
    /// </summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void RegisterTable() => GarvoraStrings.Register(Table);

    /// <summary>
    /// Each property is expression-bodied, so nothing is cached here: every read calls Table.Get
    /// again with the key literal written inside it. That literal matches both the property name
    /// and the Keys constant of the same name. If a property is renamed but its literal is not, the
    /// lookup keeps using the old key.
    /// </summary>
    public static string AppTitle => Table.Get("AppTitle");
    public static string SignIn => Table.Get("SignIn");
    public static string SignOut => Table.Get("SignOut");
    public static string Email => Table.Get("Email");
    public static string Password => Table.Get("Password");
    public static string InvalidCredentials => Table.Get("InvalidCredentials");
    /// <summary>
    /// The Qr entries from here through QrNotFound are plain lookups by key alone. QrNotConnected,
    /// right after them, is the first entry that needs a value supplied by the caller.
    /// </summary>
    public static string SignInWithQr => Table.Get("SignInWithQr");
    public static string QrSignInTitle => Table.Get("QrSignInTitle");
    public static string QrCameraPermNeeded => Table.Get("QrCameraPermNeeded");
    public static string QrGrantPermission => Table.Get("QrGrantPermission");
    public static string QrEnterManually => Table.Get("QrEnterManually");
    public static string QrUseScanner => Table.Get("QrUseScanner");
    public static string QrEnterCodeTitle => Table.Get("QrEnterCodeTitle");
    public static string QrCodeLabel => Table.Get("QrCodeLabel");
    public static string QrPinLabel => Table.Get("QrPinLabel");
    public static string QrAlignHint => Table.Get("QrAlignHint");
    public static string QrPinRequired => Table.Get("QrPinRequired");
    public static string QrInvalidPin => Table.Get("QrInvalidPin");
    public static string QrExpired => Table.Get("QrExpired");
    public static string QrNotFound => Table.Get("QrNotFound");
    /// <summary>
    /// This is a method rather than a property because its text takes an argument. arg1 goes to
    /// FormatPositional, so it is matched by position, not by name. The parameter is typed object,
    /// so any value, boxed or not, compiles. How it becomes text is left to FormatPositional.
    /// </summary>
    public static string QrNotConnected(object arg1) => Table.FormatPositional("QrNotConnected", arg1);
    public static string ErrorSignInFailed => Table.Get("ErrorSignInFailed");
    public static string ErrorNetwork => Table.Get("ErrorNetwork");
    public static string ErrorAdditionalStep => Table.Get("ErrorAdditionalStep");
    public static string Connected => Table.Get("Connected");
    public static string Disconnected => Table.Get("Disconnected");
    public static string Connecting => Table.Get("Connecting");
    public static string AuthFailed => Table.Get("AuthFailed");
    public static string AllLocations => Table.Get("AllLocations");
    public static string Location => Table.Get("Location");
    public static string Stations => Table.Get("Stations");
    public static string StationsHint => Table.Get("StationsHint");
    public static string AllStations => Table.Get("AllStations");
    public static string AllDay => Table.Get("AllDay");
    public static string Recall => Table.Get("Recall");
    public static string Settings => Table.Get("Settings");
    public static string SoundOn => Table.Get("SoundOn");
    public static string SoundOff => Table.Get("SoundOff");
    public static string NoTable => Table.Get("NoTable");
    public static string OrderTypeDineIn => Table.Get("OrderTypeDineIn");
    public static string OrderTypeDelivery => Table.Get("OrderTypeDelivery");
    public static string OrderTypePickup => Table.Get("OrderTypePickup");
    public static string ItemQueued => Table.Get("ItemQueued");
    public static string ItemPreparing => Table.Get("ItemPreparing");
    public static string ItemReady => Table.Get("ItemReady");
    public static string ItemCancelled => Table.Get("ItemCancelled");
    public static string StartAll => Table.Get("StartAll");
    public static string BumpTicket => Table.Get("BumpTicket");
    public static string NoteLabel => Table.Get("NoteLabel");
    public static string Allergens => Table.Get("Allergens");
    public static string AddOnBadge => Table.Get("AddOnBadge");
    public static string RushBadge => Table.Get("RushBadge");
    public static string Loading => Table.Get("Loading");
    public static string DeletedItem => Table.Get("DeletedItem");
    public static string EmptyRail => Table.Get("EmptyRail");
    public static string EmptyRailHint => Table.Get("EmptyRailHint");
    public static string AllDayEmpty => Table.Get("AllDayEmpty");
    public static string RecallEmpty => Table.Get("RecallEmpty");
    public static string RecallAction => Table.Get("RecallAction");
    public static string BumpedAgo => Table.Get("BumpedAgo");
    public static string WarnAfter => Table.Get("WarnAfter");
    public static string LateAfter => Table.Get("LateAfter");
    public static string MinutesSuffix => Table.Get("MinutesSuffix");
    public static string HideDoneItems => Table.Get("HideDoneItems");
    public static string FromAccount => Table.Get("FromAccount");
    public static string AppearanceFromAdmin => Table.Get("AppearanceFromAdmin");
    public static string PresetsTitle => Table.Get("PresetsTitle");
    public static string PresetLockedHint => Table.Get("PresetLockedHint");
    public static string PresetUnlock => Table.Get("PresetUnlock");
    public static string UnknownStationPreset => Table.Get("UnknownStationPreset");
    /// <summary>
    /// Another single-value positional formatter. For example, BumpConfirm(12) calls
    /// FormatPositional with the key BumpConfirm and 12 as its only value.
    /// </summary>
    public static string BumpConfirm(object arg1) => Table.FormatPositional("BumpConfirm", arg1);
    /// <summary>
    /// The hint that follows BumpConfirm takes no argument, so it stays a property even though it
    /// sits beside a formatted entry.
    /// </summary>
    public static string BumpConfirmHint => Table.Get("BumpConfirmHint");
    public static string KioskMode => Table.Get("KioskMode");
    public static string KioskModeHint => Table.Get("KioskModeHint");
    public static string Brightness => Table.Get("Brightness");
    public static string BrightnessSystem => Table.Get("BrightnessSystem");
    public static string AutostartChannelName => Table.Get("AutostartChannelName");
    public static string AutostartNotificationText => Table.Get("AutostartNotificationText");
    public static string SaveError => Table.Get("SaveError");
    public static string SaveNotConfirmed => Table.Get("SaveNotConfirmed");
    public static string NotConfirmed => Table.Get("NotConfirmed");
    public static string LoadError => Table.Get("LoadError");
    public static string LoadErrorHint => Table.Get("LoadErrorHint");
    /// <summary>
    /// Positional like QrNotConnected: exactly one value is always passed, and nothing here checks
    /// or converts it first.
    /// </summary>
    public static string StaleData(object arg1) => Table.FormatPositional("StaleData", arg1);
    public static string Retry => Table.Get("Retry");
    public static string Cancel => Table.Get("Cancel");
    public static string SignOutConfirm => Table.Get("SignOutConfirm");
    public static string SignOutConfirmHint => Table.Get("SignOutConfirmHint");
    public static string ModePickerTitle => Table.Get("ModePickerTitle");
    public static string ModeKitchen => Table.Get("ModeKitchen");
    public static string ModeKitchenDesc => Table.Get("ModeKitchenDesc");
    public static string ModeExpo => Table.Get("ModeExpo");
    public static string ModeExpoDesc => Table.Get("ModeExpoDesc");
    public static string ExpoEmpty => Table.Get("ExpoEmpty");
    public static string ExpoEmptyHint => Table.Get("ExpoEmptyHint");
    public static string ExpoFilterAll => Table.Get("ExpoFilterAll");
    /// <summary>
    /// Channel names are read from the table like every other entry rather than written as literals
    /// at the call site, so their text comes from the same resources.
    /// </summary>
    public static string ChannelGlovo => Table.Get("ChannelGlovo");
    public static string ChannelWolt => Table.Get("ChannelWolt");
    public static string ChannelYandexeda => Table.Get("ChannelYandexeda");
    public static string ChannelOwn => Table.Get("ChannelOwn");
    public static string ChannelOwnCourier => Table.Get("ChannelOwnCourier");
    public static string CourierLabel => Table.Get("CourierLabel");
    public static string CourierPending => Table.Get("CourierPending");
    public static string CourierHere => Table.Get("CourierHere");
    public static string EtaArrivesIn => Table.Get("EtaArrivesIn");
    public static string EtaOverdue => Table.Get("EtaOverdue");
    public static string EtaUnknown => Table.Get("EtaUnknown");
    public static string CustomerLabel => Table.Get("CustomerLabel");
    public static string ReadyAgo => Table.Get("ReadyAgo");
    /// <summary>
    /// ItemsMore(3) calls FormatPositional with the key ItemsMore and the value 3. The count is
    /// neither range-checked nor formatted here, so zero or a negative number is passed through
    /// unchanged.
    /// </summary>
    public static string ItemsMore(object arg1) => Table.FormatPositional("ItemsMore", arg1);
    public static string HandOffDelivery => Table.Get("HandOffDelivery");
    public static string HandOffPickup => Table.Get("HandOffPickup");
    public static string HandOffHall => Table.Get("HandOffHall");
    public static string HandedOverToast => Table.Get("HandedOverToast");
    public static string ReturnToKitchen => Table.Get("ReturnToKitchen");
    /// <summary>
    /// This is the last accessor in the class that uses FormatPositional. Every formatted entry
    /// after it uses named pairs instead.
    /// </summary>
    public static string ReturnConfirm(object arg1) => Table.FormatPositional("ReturnConfirm", arg1);
    public static string ReturnConfirmHint => Table.Get("ReturnConfirmHint");
    /// <summary>
    /// The Voice entries are plain lookups, like the rest, with no arguments and no caching.
    /// </summary>
    public static string VoiceOrderWord => Table.Get("VoiceOrderWord");
    public static string VoiceOpenOrdersWord => Table.Get("VoiceOpenOrdersWord");
    public static string VoiceLateOrdersWord => Table.Get("VoiceLateOrdersWord");
    public static string VoiceEmptyBoardWord => Table.Get("VoiceEmptyBoardWord");
    public static string VoiceNotFoundWord => Table.Get("VoiceNotFoundWord");
    /// <summary>
    /// From here to the end of the accessors, formatted entries call Table.Format with (name,
    /// value) pairs. The compiler turns nameof(n) into the text n, so HeldCourse(3) passes the pair
    /// ("n", 3). Renaming the parameter therefore changes the name sent to Format, and it would no
    /// longer match a placeholder that uses the old name.
    /// </summary>
    public static string HeldCourse(object n) => Table.Format("HeldCourse", (nameof(n), n));
    public static string PrepAhead => Table.Get("PrepAhead");
    /// <summary>
    /// The pair's name is t, taken from the parameter. ToKitchenAt(x) sends ("t", x) with the key
    /// ToKitchenAt.
    /// </summary>
    public static string ToKitchenAt(object t) => Table.Format("ToKitchenAt", (nameof(t), t));
    /// <summary>
    /// This uses the same parameter name t as ToKitchenAt, so both entries send a pair named t
    /// while reading different keys.
    /// </summary>
    public static string ReprintBadge(object t) => Table.Format("ReprintBadge", (nameof(t), t));
    public static string HandoffCurbside => Table.Get("HandoffCurbside");
    public static string HandoffArrived => Table.Get("HandoffArrived");
    public static string HandoffSpot => Table.Get("HandoffSpot");
    public static string HandoffCutlery => Table.Get("HandoffCutlery");
    public static string HandoffNoCutlery => Table.Get("HandoffNoCutlery");
    /// <summary>
    /// The pair's name is when, produced by nameof(when); a verbatim identifier is not needed for
    /// it.
    /// </summary>
    public static string StationClosedSchedule(object when) => Table.Format("StationClosedSchedule", (nameof(when), when));
    /// <summary>
    /// StationClosedSet and StationSetChip both send a pair named set, so the two texts can use one
    /// placeholder name while staying separate entries.
    /// </summary>
    public static string StationClosedSet(object set) => Table.Format("StationClosedSet", (nameof(set), set));
    /// <summary>
    /// The entry that follows the two StationClosed formatters takes no value, so it is fetched by
    /// key alone.
    /// </summary>
    public static string StationClosedTail => Table.Get("StationClosedTail");
    public static string StationSetChip(object set) => Table.Format("StationSetChip", (nameof(set), set));
    public static string ScheduleDays => Table.Get("ScheduleDays");
    public static string ScheduleEveryDay => Table.Get("ScheduleEveryDay");
    public static string LifecycleExpoSectionReturns => Table.Get("LifecycleExpoSectionReturns");
    public static string LifecycleBtnReceiveReturn => Table.Get("LifecycleBtnReceiveReturn");
    public static string LifecycleReceiveTitle => Table.Get("LifecycleReceiveTitle");
    /// <summary>
    /// Two pairs are passed in parameter order: LifecycleReceiveMessage(42, 7) sends ("order", 42)
    /// and then ("courier", 7). Each value carries its own name, so renaming either parameter
    /// changes the name that value is sent under.
    /// </summary>
    public static string LifecycleReceiveMessage(object order, object courier) => Table.Format("LifecycleReceiveMessage", (nameof(order), order), (nameof(courier), courier));
    /// <summary>
    /// This sends the same two names as LifecycleReceiveMessage but reads a different key, so a
    /// caller picks between the two texts by which method it calls, not by an argument.
    /// </summary>
    public static string LifecycleReceiveMessageCancelled(object order, object courier) => Table.Format("LifecycleReceiveMessageCancelled", (nameof(order), order), (nameof(courier), courier));
    /// <summary>
    /// This sends only the courier pair, under the same name the two receive messages use for their
    /// second value.
    /// </summary>
    public static string LifecycleReturningWith(object courier) => Table.Format("LifecycleReturningWith", (nameof(courier), courier));
    public static string LifecycleCancelledReturn => Table.Get("LifecycleCancelledReturn");
    public static string LifecycleSelfReceive => Table.Get("LifecycleSelfReceive");
    public static string LifecycleStatusReturning => Table.Get("LifecycleStatusReturning");
    public static string LifecycleReasonLabel => Table.Get("LifecycleReasonLabel");
    /// <summary>
    /// The LifecycleReason entries from here through LifecycleReasonOther are separate keys with no
    /// shared argument, so a caller that chooses among them has to map its own value to the right
    /// property.
    /// </summary>
    public static string LifecycleReasonCustomerUnavailable => Table.Get("LifecycleReasonCustomerUnavailable");
    public static string LifecycleReasonRefused => Table.Get("LifecycleReasonRefused");
    public static string LifecycleReasonCourierIssue => Table.Get("LifecycleReasonCourierIssue");
    public static string LifecycleReasonDispatcher => Table.Get("LifecycleReasonDispatcher");
    public static string LifecycleReasonOrderCancelled => Table.Get("LifecycleReasonOrderCancelled");
    public static string LifecycleReasonOther => Table.Get("LifecycleReasonOther");
    /// <summary>
    /// The LifecycleRej entries are plain lookups too. Nothing in this class links them to any
    /// condition, so which one is shown is decided entirely by the caller.
    /// </summary>
    public static string LifecycleRejStale => Table.Get("LifecycleRejStale");
    public static string LifecycleRejClosed => Table.Get("LifecycleRejClosed");
    public static string LifecycleRejNoOpenReturn => Table.Get("LifecycleRejNoOpenReturn");
    public static string LifecycleRejGeneric => Table.Get("LifecycleRejGeneric");
    public static string LifecycleRejForbidden => Table.Get("LifecycleRejForbidden");
    public static string LifecycleRejNoSession => Table.Get("LifecycleRejNoSession");
    public static string LifecycleDialogStale => Table.Get("LifecycleDialogStale");
    public static string LifecycleReadError => Table.Get("LifecycleReadError");
    public static string LifecycleStatePending => Table.Get("LifecycleStatePending");
    public static string LifecycleStateUnconfirmed => Table.Get("LifecycleStateUnconfirmed");
    public static string LifecycleRecheck => Table.Get("LifecycleRecheck");
    public static string WinStationSetTitle => Table.Get("WinStationSetTitle");
    public static string WinStationSetAll => Table.Get("WinStationSetAll");
    /// <summary>
    /// This takes one pair, named names, from its parameter. Joining several names into one value,
    /// if that is needed, has to happen before the call.
    /// </summary>
    public static string WinStationSetClosed(object names) => Table.Format("WinStationSetClosed", (nameof(names), names));
    /// <summary>
    /// The pair here is named name, in the singular, which differs from WinStationSetClosed's
    /// names. Each entry has to use the name that its own method sends.
    /// </summary>
    public static string WinStationSetOn(object name) => Table.Format("WinStationSetOn", (nameof(name), name));
    public static string WinStationSetOff => Table.Get("WinStationSetOff");
    public static string WinStationSetForbidden => Table.Get("WinStationSetForbidden");
    public static string WinStationSetFailed => Table.Get("WinStationSetFailed");
    public static string WinStationSetHint => Table.Get("WinStationSetHint");

    /// <summary>
    /// Holds the same keys as compile-time constants. Code can therefore name an entry in places
    /// that accept only constants, such as switch labels or attribute arguments. A constant is only
    /// the key: reading it fetches and formats nothing.
    /// </summary>
    public static class Keys
    {
        /// <summary>
        /// Each value equals its member name and the literal used by the accessor of the same name.
        /// Nothing ties them together, so the three are kept equal by hand.
        /// </summary>
        public const string AppTitle = "AppTitle";
        public const string SignIn = "SignIn";
        public const string SignOut = "SignOut";
        public const string Email = "Email";
        public const string Password = "Password";
        public const string InvalidCredentials = "InvalidCredentials";
        public const string SignInWithQr = "SignInWithQr";
        public const string QrSignInTitle = "QrSignInTitle";
        public const string QrCameraPermNeeded = "QrCameraPermNeeded";
        public const string QrGrantPermission = "QrGrantPermission";
        public const string QrEnterManually = "QrEnterManually";
        public const string QrUseScanner = "QrUseScanner";
        public const string QrEnterCodeTitle = "QrEnterCodeTitle";
        public const string QrCodeLabel = "QrCodeLabel";
        public const string QrPinLabel = "QrPinLabel";
        public const string QrAlignHint = "QrAlignHint";
        public const string QrPinRequired = "QrPinRequired";
        public const string QrInvalidPin = "QrInvalidPin";
        public const string QrExpired = "QrExpired";
        public const string QrNotFound = "QrNotFound";
        /// <summary>
        /// This key belongs to a formatted entry. Code that uses it directly must supply the single
        /// positional value itself, just as QrNotConnected(arg1) passes arg1 to FormatPositional.
        /// </summary>
        public const string QrNotConnected = "QrNotConnected";
        public const string ErrorSignInFailed = "ErrorSignInFailed";
        public const string ErrorNetwork = "ErrorNetwork";
        public const string ErrorAdditionalStep = "ErrorAdditionalStep";
        public const string Connected = "Connected";
        public const string Disconnected = "Disconnected";
        public const string Connecting = "Connecting";
        public const string AuthFailed = "AuthFailed";
        public const string AllLocations = "AllLocations";
        public const string Location = "Location";
        public const string Stations = "Stations";
        public const string StationsHint = "StationsHint";
        public const string AllStations = "AllStations";
        public const string AllDay = "AllDay";
        public const string Recall = "Recall";
        public const string Settings = "Settings";
        public const string SoundOn = "SoundOn";
        public const string SoundOff = "SoundOff";
        public const string NoTable = "NoTable";
        public const string OrderTypeDineIn = "OrderTypeDineIn";
        public const string OrderTypeDelivery = "OrderTypeDelivery";
        public const string OrderTypePickup = "OrderTypePickup";
        public const string ItemQueued = "ItemQueued";
        public const string ItemPreparing = "ItemPreparing";
        public const string ItemReady = "ItemReady";
        public const string ItemCancelled = "ItemCancelled";
        public const string StartAll = "StartAll";
        public const string BumpTicket = "BumpTicket";
        public const string NoteLabel = "NoteLabel";
        public const string Allergens = "Allergens";
        public const string AddOnBadge = "AddOnBadge";
        public const string RushBadge = "RushBadge";
        public const string Loading = "Loading";
        public const string DeletedItem = "DeletedItem";
        public const string EmptyRail = "EmptyRail";
        public const string EmptyRailHint = "EmptyRailHint";
        public const string AllDayEmpty = "AllDayEmpty";
        public const string RecallEmpty = "RecallEmpty";
        public const string RecallAction = "RecallAction";
        public const string BumpedAgo = "BumpedAgo";
        public const string WarnAfter = "WarnAfter";
        public const string LateAfter = "LateAfter";
        public const string MinutesSuffix = "MinutesSuffix";
        public const string HideDoneItems = "HideDoneItems";
        public const string FromAccount = "FromAccount";
        public const string AppearanceFromAdmin = "AppearanceFromAdmin";
        public const string PresetsTitle = "PresetsTitle";
        public const string PresetLockedHint = "PresetLockedHint";
        public const string PresetUnlock = "PresetUnlock";
        public const string UnknownStationPreset = "UnknownStationPreset";
        /// <summary>
        /// BumpConfirm is also positional, so code that uses this constant must pass one value by
        /// position, like the BumpConfirm method does.
        /// </summary>
        public const string BumpConfirm = "BumpConfirm";
        public const string BumpConfirmHint = "BumpConfirmHint";
        public const string KioskMode = "KioskMode";
        public const string KioskModeHint = "KioskModeHint";
        public const string Brightness = "Brightness";
        public const string BrightnessSystem = "BrightnessSystem";
        public const string AutostartChannelName = "AutostartChannelName";
        public const string AutostartNotificationText = "AutostartNotificationText";
        public const string SaveError = "SaveError";
        public const string SaveNotConfirmed = "SaveNotConfirmed";
        public const string NotConfirmed = "NotConfirmed";
        public const string LoadError = "LoadError";
        public const string LoadErrorHint = "LoadErrorHint";
        public const string StaleData = "StaleData";
        public const string Retry = "Retry";
        public const string Cancel = "Cancel";
        public const string SignOutConfirm = "SignOutConfirm";
        public const string SignOutConfirmHint = "SignOutConfirmHint";
        public const string ModePickerTitle = "ModePickerTitle";
        public const string ModeKitchen = "ModeKitchen";
        public const string ModeKitchenDesc = "ModeKitchenDesc";
        public const string ModeExpo = "ModeExpo";
        public const string ModeExpoDesc = "ModeExpoDesc";
        public const string ExpoEmpty = "ExpoEmpty";
        public const string ExpoEmptyHint = "ExpoEmptyHint";
        public const string ExpoFilterAll = "ExpoFilterAll";
        public const string ChannelGlovo = "ChannelGlovo";
        public const string ChannelWolt = "ChannelWolt";
        public const string ChannelYandexeda = "ChannelYandexeda";
        public const string ChannelOwn = "ChannelOwn";
        public const string ChannelOwnCourier = "ChannelOwnCourier";
        public const string CourierLabel = "CourierLabel";
        public const string CourierPending = "CourierPending";
        public const string CourierHere = "CourierHere";
        public const string EtaArrivesIn = "EtaArrivesIn";
        public const string EtaOverdue = "EtaOverdue";
        public const string EtaUnknown = "EtaUnknown";
        public const string CustomerLabel = "CustomerLabel";
        public const string ReadyAgo = "ReadyAgo";
        public const string ItemsMore = "ItemsMore";
        public const string HandOffDelivery = "HandOffDelivery";
        public const string HandOffPickup = "HandOffPickup";
        public const string HandOffHall = "HandOffHall";
        public const string HandedOverToast = "HandedOverToast";
        public const string ReturnToKitchen = "ReturnToKitchen";
        public const string ReturnConfirm = "ReturnConfirm";
        public const string ReturnConfirmHint = "ReturnConfirmHint";
        public const string VoiceOrderWord = "VoiceOrderWord";
        public const string VoiceOpenOrdersWord = "VoiceOpenOrdersWord";
        public const string VoiceLateOrdersWord = "VoiceLateOrdersWord";
        public const string VoiceEmptyBoardWord = "VoiceEmptyBoardWord";
        public const string VoiceNotFoundWord = "VoiceNotFoundWord";
        /// <summary>
        /// HeldCourse and the other keys whose accessors call Format expect named values, so code
        /// that uses these constants directly must send the same names, for example n here, that
        /// the methods produce with nameof.
        /// </summary>
        public const string HeldCourse = "HeldCourse";
        public const string PrepAhead = "PrepAhead";
        public const string ToKitchenAt = "ToKitchenAt";
        public const string ReprintBadge = "ReprintBadge";
        public const string HandoffCurbside = "HandoffCurbside";
        public const string HandoffArrived = "HandoffArrived";
        public const string HandoffSpot = "HandoffSpot";
        public const string HandoffCutlery = "HandoffCutlery";
        public const string HandoffNoCutlery = "HandoffNoCutlery";
        public const string StationClosedSchedule = "StationClosedSchedule";
        public const string StationClosedSet = "StationClosedSet";
        public const string StationClosedTail = "StationClosedTail";
        public const string StationSetChip = "StationSetChip";
        public const string ScheduleDays = "ScheduleDays";
        public const string ScheduleEveryDay = "ScheduleEveryDay";
        /// <summary>
        /// The Lifecycle keys share only a naming prefix. No member here groups them, so treating
        /// them as a set means filtering AllKeys by name.
        /// </summary>
        public const string LifecycleExpoSectionReturns = "LifecycleExpoSectionReturns";
        public const string LifecycleBtnReceiveReturn = "LifecycleBtnReceiveReturn";
        public const string LifecycleReceiveTitle = "LifecycleReceiveTitle";
        public const string LifecycleReceiveMessage = "LifecycleReceiveMessage";
        public const string LifecycleReceiveMessageCancelled = "LifecycleReceiveMessageCancelled";
        public const string LifecycleReturningWith = "LifecycleReturningWith";
        public const string LifecycleCancelledReturn = "LifecycleCancelledReturn";
        public const string LifecycleSelfReceive = "LifecycleSelfReceive";
        public const string LifecycleStatusReturning = "LifecycleStatusReturning";
        public const string LifecycleReasonLabel = "LifecycleReasonLabel";
        public const string LifecycleReasonCustomerUnavailable = "LifecycleReasonCustomerUnavailable";
        public const string LifecycleReasonRefused = "LifecycleReasonRefused";
        public const string LifecycleReasonCourierIssue = "LifecycleReasonCourierIssue";
        public const string LifecycleReasonDispatcher = "LifecycleReasonDispatcher";
        public const string LifecycleReasonOrderCancelled = "LifecycleReasonOrderCancelled";
        public const string LifecycleReasonOther = "LifecycleReasonOther";
        public const string LifecycleRejStale = "LifecycleRejStale";
        public const string LifecycleRejClosed = "LifecycleRejClosed";
        public const string LifecycleRejNoOpenReturn = "LifecycleRejNoOpenReturn";
        public const string LifecycleRejGeneric = "LifecycleRejGeneric";
        public const string LifecycleRejForbidden = "LifecycleRejForbidden";
        public const string LifecycleRejNoSession = "LifecycleRejNoSession";
        public const string LifecycleDialogStale = "LifecycleDialogStale";
        public const string LifecycleReadError = "LifecycleReadError";
        public const string LifecycleStatePending = "LifecycleStatePending";
        public const string LifecycleStateUnconfirmed = "LifecycleStateUnconfirmed";
        public const string LifecycleRecheck = "LifecycleRecheck";
        public const string WinStationSetTitle = "WinStationSetTitle";
        public const string WinStationSetAll = "WinStationSetAll";
        public const string WinStationSetClosed = "WinStationSetClosed";
        public const string WinStationSetOn = "WinStationSetOn";
        public const string WinStationSetOff = "WinStationSetOff";
        public const string WinStationSetForbidden = "WinStationSetForbidden";
        public const string WinStationSetFailed = "WinStationSetFailed";
        /// <summary>
        /// A new entry added after this one also needs its own accessor above and its own literal
        /// in AllKeys, or the three lists fall out of step.
        /// </summary>
        public const string WinStationSetHint = "WinStationSetHint";
    }

    /// <summary>
    /// Lists the key strings as literals, in the order the accessors declare them, so code can
    /// enumerate every key without reflection. The compiler does not tie these literals to the Keys
    /// constants or the accessor literals. A key renamed in one place keeps its old spelling here
    /// until this array is edited too.
    /// </summary>
    public static readonly string[] AllKeys = new[]
    {
        "AppTitle",
        "SignIn",
        "SignOut",
        "Email",
        "Password",
        "InvalidCredentials",
        "SignInWithQr",
        "QrSignInTitle",
        "QrCameraPermNeeded",
        "QrGrantPermission",
        "QrEnterManually",
        "QrUseScanner",
        "QrEnterCodeTitle",
        "QrCodeLabel",
        "QrPinLabel",
        "QrAlignHint",
        "QrPinRequired",
        "QrInvalidPin",
        "QrExpired",
        "QrNotFound",
        "QrNotConnected",
        "ErrorSignInFailed",
        "ErrorNetwork",
        "ErrorAdditionalStep",
        "Connected",
        "Disconnected",
        "Connecting",
        "AuthFailed",
        "AllLocations",
        "Location",
        "Stations",
        "StationsHint",
        "AllStations",
        "AllDay",
        "Recall",
        "Settings",
        "SoundOn",
        "SoundOff",
        "NoTable",
        "OrderTypeDineIn",
        "OrderTypeDelivery",
        "OrderTypePickup",
        "ItemQueued",
        "ItemPreparing",
        "ItemReady",
        "ItemCancelled",
        "StartAll",
        "BumpTicket",
        "NoteLabel",
        "Allergens",
        "AddOnBadge",
        "RushBadge",
        "Loading",
        "DeletedItem",
        "EmptyRail",
        "EmptyRailHint",
        "AllDayEmpty",
        "RecallEmpty",
        "RecallAction",
        "BumpedAgo",
        "WarnAfter",
        "LateAfter",
        "MinutesSuffix",
        "HideDoneItems",
        "FromAccount",
        "AppearanceFromAdmin",
        "PresetsTitle",
        "PresetLockedHint",
        "PresetUnlock",
        "UnknownStationPreset",
        "BumpConfirm",
        "BumpConfirmHint",
        "KioskMode",
        "KioskModeHint",
        "Brightness",
        "BrightnessSystem",
        "AutostartChannelName",
        "AutostartNotificationText",
        "SaveError",
        "SaveNotConfirmed",
        "NotConfirmed",
        "LoadError",
        "LoadErrorHint",
        "StaleData",
        "Retry",
        "Cancel",
        "SignOutConfirm",
        "SignOutConfirmHint",
        "ModePickerTitle",
        "ModeKitchen",
        "ModeKitchenDesc",
        "ModeExpo",
        "ModeExpoDesc",
        "ExpoEmpty",
        "ExpoEmptyHint",
        "ExpoFilterAll",
        "ChannelGlovo",
        "ChannelWolt",
        "ChannelYandexeda",
        "ChannelOwn",
        "ChannelOwnCourier",
        "CourierLabel",
        "CourierPending",
        "CourierHere",
        "EtaArrivesIn",
        "EtaOverdue",
        "EtaUnknown",
        "CustomerLabel",
        "ReadyAgo",
        "ItemsMore",
        "HandOffDelivery",
        "HandOffPickup",
        "HandOffHall",
        "HandedOverToast",
        "ReturnToKitchen",
        "ReturnConfirm",
        "ReturnConfirmHint",
        "VoiceOrderWord",
        "VoiceOpenOrdersWord",
        "VoiceLateOrdersWord",
        "VoiceEmptyBoardWord",
        "VoiceNotFoundWord",
        "HeldCourse",
        "PrepAhead",
        "ToKitchenAt",
        "ReprintBadge",
        "HandoffCurbside",
        "HandoffArrived",
        "HandoffSpot",
        "HandoffCutlery",
        "HandoffNoCutlery",
        "StationClosedSchedule",
        "StationClosedSet",
        "StationClosedTail",
        "StationSetChip",
        "ScheduleDays",
        "ScheduleEveryDay",
        "LifecycleExpoSectionReturns",
        "LifecycleBtnReceiveReturn",
        "LifecycleReceiveTitle",
        "LifecycleReceiveMessage",
        "LifecycleReceiveMessageCancelled",
        "LifecycleReturningWith",
        "LifecycleCancelledReturn",
        "LifecycleSelfReceive",
        "LifecycleStatusReturning",
        "LifecycleReasonLabel",
        "LifecycleReasonCustomerUnavailable",
        "LifecycleReasonRefused",
        "LifecycleReasonCourierIssue",
        "LifecycleReasonDispatcher",
        "LifecycleReasonOrderCancelled",
        "LifecycleReasonOther",
        "LifecycleRejStale",
        "LifecycleRejClosed",
        "LifecycleRejNoOpenReturn",
        "LifecycleRejGeneric",
        "LifecycleRejForbidden",
        "LifecycleRejNoSession",
        "LifecycleDialogStale",
        "LifecycleReadError",
        "LifecycleStatePending",
        "LifecycleStateUnconfirmed",
        "LifecycleRecheck",
        "WinStationSetTitle",
        "WinStationSetAll",
        "WinStationSetClosed",
        "WinStationSetOn",
        "WinStationSetOff",
        "WinStationSetForbidden",
        "WinStationSetFailed",
        "WinStationSetHint",
    };
}
