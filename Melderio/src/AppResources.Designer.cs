namespace Melderio {
    using System;
    using System.Reflection;
    
    
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class AppResources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal AppResources() {
        }
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.Equals(null, resourceMan)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Melderio.AppResources", typeof(AppResources).GetTypeInfo().Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }

        
        public static string NotSet {
            get {
                return ResourceManager.GetString("NotSet", resourceCulture);
            }
        }
        
     
        public static string EnterSupportTicketNumber {
            get {
                return ResourceManager.GetString("EnterSupportTicketNumber", resourceCulture);
            }
        }

        public static string TicketNumber {
            get {
                return ResourceManager.GetString("TicketNumber", resourceCulture);
            }
        }

        public static string InvalidTicketNumber {
            get {
                return ResourceManager.GetString("InvalidTicketNumber", resourceCulture);
            }
        }

        public static string New {
            get {
                return ResourceManager.GetString("New", resourceCulture);
            }
        }

        public static string SetupFromRecipe {
            get {
                return ResourceManager.GetString("SetupFromRecipe", resourceCulture);
            }
        }

        public static string LinkedUsers {
            get {
                return ResourceManager.GetString("LinkedUsers", resourceCulture);
            }
        }

        public static string SignIn {
            get {
                return ResourceManager.GetString("SignIn", resourceCulture);
            }
        }

        public static string CreateAnAccount {
            get {
                return ResourceManager.GetString("CreateAnAccount", resourceCulture);
            }
        }

        public static string MelderioDevices {
            get {
                return ResourceManager.GetString("MelderioDevices", resourceCulture);
            }
        }

        public static string NotifyInterval {
            get {
                return ResourceManager.GetString("NotifyInterval", resourceCulture);
            }
        }

        public static string NotifyWaitTime {
            get {
                return ResourceManager.GetString("NotifyWaitTime", resourceCulture);
            }
        }

        public static string NetworkError {
            get {
                return ResourceManager.GetString("NetworkError", resourceCulture);
            }
        }

        public static string SessionFinished {
            get {
                return ResourceManager.GetString("SessionFinished", resourceCulture);
            }
        }

        public static string MelderioNeedsUpdate {
            get {
                return ResourceManager.GetString("MelderioNeedsUpdate", resourceCulture);
            }
        }

        public static string UpdateDone {
            get {
                return ResourceManager.GetString("UpdateDone", resourceCulture);
            }
        }

        public static string YourMelderioIsUpToDate {
            get {
                return ResourceManager.GetString("YourMelderioIsUpToDate", resourceCulture);
            }
        }

        public static string YourMelderioFailedToUpdate {
            get {
                return ResourceManager.GetString("YourMelderioFailedToUpdate", resourceCulture);
            }
        }

        public static string Follow {
            get {
                return ResourceManager.GetString("Follow", resourceCulture);
            }
        }

        public static string Unfollow {
            get {
                return ResourceManager.GetString("Unfollow", resourceCulture);
            }
        }

        public static string CreateAnAccountSubtitle {
            get {
                return ResourceManager.GetString("CreateAnAccountSubtitle", resourceCulture);
            }
        }

        public static string WhatYouNeed {
            get {
                return ResourceManager.GetString("WhatYouNeed", resourceCulture);
            }
        }

        public static string AllYouNeed {
            get {
                return ResourceManager.GetString("AllYouNeed", resourceCulture);
            }
        }

        public static string TermsAndConditions {
            get {
                return ResourceManager.GetString("TermsAndConditions", resourceCulture);
            }
        }

        public static string EnterYourEmailAndPassword {
            get {
                return ResourceManager.GetString("EnterYourEmailAndPassword", resourceCulture);
            }
        }

        public static string Troubleshooting {
            get {
                return ResourceManager.GetString("Troubleshooting", resourceCulture);
            }
        }

        public static string LookingForYourMelderio {
            get {
                return ResourceManager.GetString("LookingForYourMelderio", resourceCulture);
            }
        }

        public static string PleaseWaitWhileWeFindYourMelderio {
            get {
                return ResourceManager.GetString("PleaseWaitWhileWeFindYourMelderio", resourceCulture);
            }
        }

        public static string PleaseWaitWhileWeConnectYourMelderio {
            get {
                return ResourceManager.GetString("PleaseWaitWhileWeConnectYourMelderio", resourceCulture);
            }
        }

        public static string CheckMelderioBattery {
            get {
                return ResourceManager.GetString("CheckMelderioBattery", resourceCulture);
            }
        }

        public static string SetUpMelderio {
            get {
                return ResourceManager.GetString("SetUpMelderio", resourceCulture);
            }
        }

        public static string YourWifiNetwork {
            get {
                return ResourceManager.GetString("YourWifiNetwork", resourceCulture);
            }
        }

        public static string WeNeedToConnectMelderio {
            get {
                return ResourceManager.GetString("WeNeedToConnectMelderio", resourceCulture);
            }
        }

        public static string LearnMore {
            get {
                return ResourceManager.GetString("LearnMore", resourceCulture);
            }
        }

        public static string ConnectAProbe {
            get {
                return ResourceManager.GetString("ConnectAProbe", resourceCulture);
            }
        }

        public static string NameYourMelderio {
            get {
                return ResourceManager.GetString("NameYourMelderio", resourceCulture);
            }
        }

        public static string NameYourMelderioDescription {
            get {
                return ResourceManager.GetString("NameYourMelderioDescription", resourceCulture);
            }
        }

        public static string Important {
            get {
                return ResourceManager.GetString("Important", resourceCulture);
            }
        }

        public static string Warning1 {
            get {
                return ResourceManager.GetString("Warning1", resourceCulture);
            }
        }

        public static string Warning2 {
            get {
                return ResourceManager.GetString("Warning2", resourceCulture);
            }
        }

        public static string TurnOnYourMelderio {
            get {
                return ResourceManager.GetString("TurnOnYourMelderio", resourceCulture);
            }
        }

        public static string WeFoundYourMelderio {
            get {
                return ResourceManager.GetString("WeFoundYourMelderio", resourceCulture);
            }
        }

        public static string YourMelderioIsConnectedToYourNetwork {
            get {
                return ResourceManager.GetString("YourMelderioIsConnectedToYourNetwork", resourceCulture);
            }
        }

        public static string PressToTurnOn {
            get {
                return ResourceManager.GetString("PressToTurnOn", resourceCulture);
            }
        }

        public static string PowerOnYourMelderio {
            get {
                return ResourceManager.GetString("PowerOnYourMelderio", resourceCulture);
            }
        }

        public static string LightRingDidNotLightUp {
            get {
                return ResourceManager.GetString("LightRingDidNotLightUp", resourceCulture);
            }
        }

        public static string SignInWithEmail {
            get {
                return ResourceManager.GetString("SignInWithEmail", resourceCulture);
            }
        }

        public static string HiWelcomeToMelderio {
            get {
                return ResourceManager.GetString("HiWelcomeToMelderio", resourceCulture);
            }
        }

        public static string ColorRainbow {
            get {
                return ResourceManager.GetString("ColorRainbow", resourceCulture);
            }
        }

        public static string ColorBlue {
            get {
                return ResourceManager.GetString("ColorBlue", resourceCulture);
            }
        }

        public static string Bluetooth {
            get {
                return ResourceManager.GetString("Bluetooth", resourceCulture);
            }
        }

        public static string BluetoothIsRequired {
            get {
                return ResourceManager.GetString("BluetoothIsRequired", resourceCulture);
            }
        }

        public static string ColorOff {
            get {
                return ResourceManager.GetString("ColorOff", resourceCulture);
            }
        }

        public static string SupportEmail {
            get {
                return ResourceManager.GetString("SupportEmail", resourceCulture);
            }
        }

        public static string MelderioColors {
            get {
                return ResourceManager.GetString("MelderioColors", resourceCulture);
            }
        }

        public static string MelderioButton {
            get {
                return ResourceManager.GetString("MelderioButton", resourceCulture);
            }
        }

        public static string Beta {
            get {
                return ResourceManager.GetString("Beta", resourceCulture);
            }
        }

        public static string ButtonHelp1 {
            get {
                return ResourceManager.GetString("ButtonHelp1", resourceCulture);
            }
        }

        public static string ButtonHelp2 {
            get {
                return ResourceManager.GetString("ButtonHelp2", resourceCulture);
            }
        }

        public static string ButtonHelp3 {
            get {
                return ResourceManager.GetString("ButtonHelp3", resourceCulture);
            }
        }

        public static string Help {
            get {
                return ResourceManager.GetString("Help", resourceCulture);
            }
        }

        public static string SetupComplete {
            get {
                return ResourceManager.GetString("SetupComplete", resourceCulture);
            }
        }

        public static string NoneFound {
            get {
                return ResourceManager.GetString("NoneFound", resourceCulture);
            }
        }

        public static string YourMelderioIsReady {
            get {
                return ResourceManager.GetString("YourMelderioIsReady", resourceCulture);
            }
        }

        public static string StartCooking {
            get {
                return ResourceManager.GetString("StartCooking", resourceCulture);
            }
        }

        public static string EnterTemperature {
            get {
                return ResourceManager.GetString("EnterTemperature", resourceCulture);
            }
        }

        public static string EnterValue {
            get {
                return ResourceManager.GetString("EnterValue", resourceCulture);
            }
        }

        public static string Recipes {
            get {
                return ResourceManager.GetString("Recipes", resourceCulture);
            }
        }

        public static string NoRecipes {
            get {
                return ResourceManager.GetString("NoRecipes", resourceCulture);
            }
        }

        public static string Status {
            get {
                return ResourceManager.GetString("Status", resourceCulture);
            }
        }

        public static string Actions {
            get {
                return ResourceManager.GetString("Actions", resourceCulture);
            }
        }

        public static string MakePublic {
            get {
                return ResourceManager.GetString("MakePublic", resourceCulture);
            }
        }

        public static string MakePrivate {
            get {
                return ResourceManager.GetString("MakePrivate", resourceCulture);
            }
        }

        public static string LotusTitle {
            get {
                return ResourceManager.GetString("LotusTitle", resourceCulture);
            }
        }

        public static string AddPicture {
            get {
                return ResourceManager.GetString("AddPicture", resourceCulture);
            }
        }

        public static string MelderioIsConnected {
            get {
                return ResourceManager.GetString("MelderioIsConnected", resourceCulture);
            }
        }

        public static string MelderioIsNotConnected {
            get {
                return ResourceManager.GetString("MelderioIsNotConnected", resourceCulture);
            }
        }

        public static string AddManualSession {
            get {
                return ResourceManager.GetString("AddManualSession", resourceCulture);
            }
        }

        public static string Off {
            get {
                return ResourceManager.GetString("Off", resourceCulture);
            }
        }

        public static string ProbeNameEntryPlaceholder {
            get {
                return ResourceManager.GetString("ProbeNameEntryPlaceholder", resourceCulture);
            }
        }

        public static string Source {
            get {
                return ResourceManager.GetString("Source", resourceCulture);
            }
        }

        public static string MissingNetworkName {
            get {
                return ResourceManager.GetString("MissingNetworkName", resourceCulture);
            }
        }

        public static string FailedSetNetwork {
            get {
                return ResourceManager.GetString("FailedSetNetwork", resourceCulture);
            }
        }

        public static string Recipe {
            get {
                return ResourceManager.GetString("Recipe", resourceCulture);
            }
        }

        public static string Yes {
            get {
                return ResourceManager.GetString("Yes", resourceCulture);
            }
        }

        public static string No {
            get {
                return ResourceManager.GetString("No", resourceCulture);
            }
        }

        public static string NewMelderio {
            get {
                return ResourceManager.GetString("NewMelderio", resourceCulture);
            }
        }

        public static string LikeToLink {
            get {
                return ResourceManager.GetString("LikeToLink", resourceCulture);
            }
        }

        public static string Notifications {
            get {
                return ResourceManager.GetString("Notifications", resourceCulture);
            }
        }

        public static string Ingredients {
            get {
                return ResourceManager.GetString("Ingredients", resourceCulture);
            }
        }

        public static string Instructions {
            get {
                return ResourceManager.GetString("Instructions", resourceCulture);
            }
        }

        public static string LowerAirTemp {
            get {
                return ResourceManager.GetString("LowerAirTemp", resourceCulture);
            }
        }

        public static string CheckEmailForInstructions {
            get {
                return ResourceManager.GetString("CheckEmailForInstructions", resourceCulture);
            }
        }

        public static string SignUp {
            get {
                return ResourceManager.GetString("SignUp", resourceCulture);
            }
        }

        public static string ParkMode {
            get {
                return ResourceManager.GetString("ParkMode", resourceCulture);
            }
        }

        public static string ParkModeError {
            get {
                return ResourceManager.GetString("ParkModeError", resourceCulture);
            }
        }

        public static string TryAgain {
            get {
                return ResourceManager.GetString("TryAgain", resourceCulture);
            }
        }

        public static string ParkModeActive {
            get {
                return ResourceManager.GetString("ParkModeActive", resourceCulture);
            }
        }

        public static string ExitParkModeText {
            get {
                return ResourceManager.GetString("ExitParkModeText", resourceCulture);
            }
        }

        public static string LeaveParkMode {
            get {
                return ResourceManager.GetString("LeaveParkMode", resourceCulture);
            }
        }

        public static string ParkModeNotActive {
            get {
                return ResourceManager.GetString("ParkModeNotActive", resourceCulture);
            }
        }

        public static string Max {
            get {
                return ResourceManager.GetString("Max", resourceCulture);
            }
        }

        public static string Error {
            get {
                return ResourceManager.GetString("Error", resourceCulture);
            }
        }

        public static string InvalidEmail {
            get {
                return ResourceManager.GetString("InvalidEmail", resourceCulture);
            }
        }

        public static string CouldNotLogin {
            get {
                return ResourceManager.GetString("CouldNotLogin", resourceCulture);
            }
        }

        public static string PleaseTurnOnYourMelderio {
            get {
                return ResourceManager.GetString("PleaseTurnOnYourMelderio", resourceCulture);
            }
        }

        public static string PlugProbesInAllTheWay {
            get {
                return ResourceManager.GetString("PlugProbesInAllTheWay", resourceCulture);
            }
        }

        public static string LogIn {
            get {
                return ResourceManager.GetString("LogIn", resourceCulture);
            }
        }

        public static string Update {
            get {
                return ResourceManager.GetString("Update", resourceCulture);
            }
        }

        public static string More {
            get {
                return ResourceManager.GetString("More", resourceCulture);
            }
        }

        public static string Updating {
            get {
                return ResourceManager.GetString("Updating", resourceCulture);
            }
        }

        public static string Recent {
            get {
                return ResourceManager.GetString("Recent", resourceCulture);
            }
        }

        public static string DiagnosticHelpText {
            get {
                return ResourceManager.GetString("DiagnosticHelpText", resourceCulture);
            }
        }

        public static string DiagnosticSubmitted {
            get {
                return ResourceManager.GetString("DiagnosticSubmitted", resourceCulture);
            }
        }

        public static string NameEntryPlaceholder {
            get {
                return ResourceManager.GetString("NameEntryPlaceholder", resourceCulture);
            }
        }

        public static string NameRequired {
            get {
                return ResourceManager.GetString("NameRequired", resourceCulture);
            }
        }

        public static string EmailEntryPlaceholder {
            get {
                return ResourceManager.GetString("EmailEntryPlaceholder", resourceCulture);
            }
        }

        public static string EmailRequired {
            get {
                return ResourceManager.GetString("EmailRequired", resourceCulture);
            }
        }

        public static string DescriptionEntryPlaceholder {
            get {
                return ResourceManager.GetString("DescriptionEntryPlaceholder", resourceCulture);
            }
        }

        public static string DescriptionRequired {
            get {
                return ResourceManager.GetString("DescriptionRequired", resourceCulture);
            }
        }

        public static string SubmitDiagnostic {
            get {
                return ResourceManager.GetString("SubmitDiagnostic", resourceCulture);
            }
        }

        public static string PasswordEntryPlaceholder {
            get {
                return ResourceManager.GetString("PasswordEntryPlaceholder", resourceCulture);
            }
        }

        public static string PasswordDoesNotMatch {
            get {
                return ResourceManager.GetString("PasswordDoesNotMatch", resourceCulture);
            }
        }

        public static string VerifyPasswordEntryPlaceholder {
            get {
                return ResourceManager.GetString("VerifyPasswordEntryPlaceholder", resourceCulture);
            }
        }

        public static string ForgotPassword {
            get {
                return ResourceManager.GetString("ForgotPassword", resourceCulture);
            }
        }

        public static string UpperAirTemp {
            get {
                return ResourceManager.GetString("UpperAirTemp", resourceCulture);
            }
        }

        public static string Share {
            get {
                return ResourceManager.GetString("Share", resourceCulture);
            }
        }

        public static string Stall {
            get {
                return ResourceManager.GetString("Stall", resourceCulture);
            }
        }

        public static string ConfirmDelete {
            get {
                return ResourceManager.GetString("ConfirmDelete", resourceCulture);
            }
        }

        public static string Cancel {
            get {
                return ResourceManager.GetString("Cancel", resourceCulture);
            }
        }

        public static string NewPhoto {
            get {
                return ResourceManager.GetString("NewPhoto", resourceCulture);
            }
        }

        public static string TakePicture {
            get {
                return ResourceManager.GetString("TakePicture", resourceCulture);
            }
        }

        public static string EditProfilePicture {
            get {
                return ResourceManager.GetString("EditProfilePicture", resourceCulture);
            }
        }

        public static string SelectFromGallery {
            get {
                return ResourceManager.GetString("SelectFromGallery", resourceCulture);
            }
        }

        public static string Skip {
            get {
                return ResourceManager.GetString("Skip", resourceCulture);
            }
        }

        public static string Type {
            get {
                return ResourceManager.GetString("Type", resourceCulture);
            }
        }

        public static string FinishTemp {
            get {
                return ResourceManager.GetString("FinishTemp", resourceCulture);
            }
        }

        public static string TimeLeft {
            get {
                return ResourceManager.GetString("TimeLeft", resourceCulture);
            }
        }

        public static string TimeDone {
            get {
                return ResourceManager.GetString("TimeDone", resourceCulture);
            }
        }

        public static string Alarms {
            get {
                return ResourceManager.GetString("Alarms", resourceCulture);
            }
        }

        public static string Refresh {
            get {
                return ResourceManager.GetString("Refresh", resourceCulture);
            }
        }

        public static string Edit {
            get {
                return ResourceManager.GetString("Edit", resourceCulture);
            }
        }

        public static string Delete {
            get {
                return ResourceManager.GetString("Delete", resourceCulture);
            }
        }

        public static string Unnamed {
            get {
                return ResourceManager.GetString("Unnamed", resourceCulture);
            }
        }

        public static string Celsius {
            get {
                return ResourceManager.GetString("Celsius", resourceCulture);
            }
        }

        public static string Fahrenheit {
            get {
                return ResourceManager.GetString("Fahrenheit", resourceCulture);
            }
        }

        public static string PickUnitsLabel {
            get {
                return ResourceManager.GetString("PickUnitsLabel", resourceCulture);
            }
        }

        public static string ShareSessions {
            get {
                return ResourceManager.GetString("ShareSessions", resourceCulture);
            }
        }

        public static string Alert {
            get {
                return ResourceManager.GetString("Alert", resourceCulture);
            }
        }

        public static string NoMelderioFound {
            get {
                return ResourceManager.GetString("NoMelderioFound", resourceCulture);
            }
        }

        public static string Enabled {
            get {
                return ResourceManager.GetString("Enabled", resourceCulture);
            }
        }

        public static string Disabled {
            get {
                return ResourceManager.GetString("Disabled", resourceCulture);
            }
        }

        public static string Retry {
            get {
                return ResourceManager.GetString("Retry", resourceCulture);
            }
        }

        public static string Public {
            get {
                return ResourceManager.GetString("Public", resourceCulture);
            }
        }

        public static string Private {
            get {
                return ResourceManager.GetString("Private", resourceCulture);
            }
        }

        public static string OK {
            get {
                return ResourceManager.GetString("OK", resourceCulture);
            }
        }

        public static string Online {
            get {
                return ResourceManager.GetString("Online", resourceCulture);
            }
        }

        public static string Offline {
            get {
                return ResourceManager.GetString("Offline", resourceCulture);
            }
        }

        public static string MelderioSettings {
            get {
                return ResourceManager.GetString("MelderioSettings", resourceCulture);
            }
        }

        public static string Nickname {
            get {
                return ResourceManager.GetString("Nickname", resourceCulture);
            }
        }

        public static string Unknown {
            get {
                return ResourceManager.GetString("Unknown", resourceCulture);
            }
        }

        public static string Version {
            get {
                return ResourceManager.GetString("Version", resourceCulture);
            }
        }

        public static string IPAddress {
            get {
                return ResourceManager.GetString("IPAddress", resourceCulture);
            }
        }

        public static string Battery {
            get {
                return ResourceManager.GetString("Battery", resourceCulture);
            }
        }

        public static string SerialNumber {
            get {
                return ResourceManager.GetString("SerialNumber", resourceCulture);
            }
        }

        public static string CookTemperature {
            get {
                return ResourceManager.GetString("CookTemperature", resourceCulture);
            }
        }

        public static string DoneTemperature {
            get {
                return ResourceManager.GetString("DoneTemperature", resourceCulture);
            }
        }

        public static string EstimatedTime {
            get {
                return ResourceManager.GetString("EstimatedTime", resourceCulture);
            }
        }

        public static string Discard {
            get {
                return ResourceManager.GetString("Discard", resourceCulture);
            }
        }

        public static string EstimatedCookTime {
            get {
                return ResourceManager.GetString("EstimatedCookTime", resourceCulture);
            }
        }

        public static string WellDone {
            get {
                return ResourceManager.GetString("WellDone", resourceCulture);
            }
        }

        public static string MediumWell {
            get {
                return ResourceManager.GetString("MediumWell", resourceCulture);
            }
        }

        public static string Medium {
            get {
                return ResourceManager.GetString("Medium", resourceCulture);
            }
        }

        public static string MediumRare {
            get {
                return ResourceManager.GetString("MediumRare", resourceCulture);
            }
        }

        public static string Rare {
            get {
                return ResourceManager.GetString("Rare", resourceCulture);
            }
        }

        public static string Bleu {
            get {
                return ResourceManager.GetString("Bleu", resourceCulture);
            }
        }

        public static string Weight {
            get {
                return ResourceManager.GetString("Weight", resourceCulture);
            }
        }

        public static string StartSession {
            get {
                return ResourceManager.GetString("StartSession", resourceCulture);
            }
        }

        public static string StartingSession {
            get {
                return ResourceManager.GetString("StartingSession", resourceCulture);
            }
        }

        public static string Settings {
            get {
                return ResourceManager.GetString("Settings", resourceCulture);
            }
        }

        public static string NoSessionsLabel {
            get {
                return ResourceManager.GetString("NoSessionsLabel", resourceCulture);
            }
        }

        public static string NewSession {
            get {
                return ResourceManager.GetString("NewSession", resourceCulture);
            }
        }

        public static string MelderioNameEntryPlaceholder {
            get {
                return ResourceManager.GetString("MelderioNameEntryPlaceholder", resourceCulture);
            }
        }

        public static string EnterNameLabel {
            get {
                return ResourceManager.GetString("EnterNameLabel", resourceCulture);
            }
        }

        public static string SearchText {
            get {
                return ResourceManager.GetString("SearchText", resourceCulture);
            }
        }

        public static string Thickness {
            get {
                return ResourceManager.GetString("Thickness", resourceCulture);
            }
        }

        public static string SplashText {
            get {
                return ResourceManager.GetString("SplashText", resourceCulture);
            }
        }

        public static string StartText {
            get {
                return ResourceManager.GetString("StartText", resourceCulture);
            }
        }

        public static string NextText {
            get {
                return ResourceManager.GetString("NextText", resourceCulture);
            }
        }

        public static string SelectNetworkText {
            get {
                return ResourceManager.GetString("SelectNetworkText", resourceCulture);
            }
        }

        public static string SearchingText {
            get {
                return ResourceManager.GetString("SearchingText", resourceCulture);
            }
        }

        public static string Connecting {
            get {
                return ResourceManager.GetString("Connecting", resourceCulture);
            }
        }

        public static string SetupNewMelderio {
            get {
                return ResourceManager.GetString("SetupNewMelderio", resourceCulture);
            }
        }

        public static string TapToSetupNewMelderio {
            get {
                return ResourceManager.GetString("TapToSetupNewMelderio", resourceCulture);
            }
        }

        public static string Setup {
            get {
                return ResourceManager.GetString("Setup", resourceCulture);
            }
        }

        public static string WiFiSetup {
            get {
                return ResourceManager.GetString("WiFiSetup", resourceCulture);
            }
        }

        public static string WiFiSetupHelpText {
            get {
                return ResourceManager.GetString("WiFiSetupHelpText", resourceCulture);
            }
        }

        public static string ManualNetwork {
            get {
                return ResourceManager.GetString("ManualNetwork", resourceCulture);
            }
        }

        public static string ShowPassword {
            get {
                return ResourceManager.GetString("ShowPassword", resourceCulture);
            }
        }

        public static string WiFiNamePlaceholder {
            get {
                return ResourceManager.GetString("WiFiNamePlaceholder", resourceCulture);
            }
        }

        public static string WiFiPasswordPlaceholder {
            get {
                return ResourceManager.GetString("WiFiPasswordPlaceholder", resourceCulture);
            }
        }

        public static string SaveButtonText {
            get {
                return ResourceManager.GetString("SaveButtonText", resourceCulture);
            }
        }

        public static string TitleEntryPlaceholder {
            get {
                return ResourceManager.GetString("TitleEntryPlaceholder", resourceCulture);
            }
        }

        public static string YourRecipes {
            get {
                return ResourceManager.GetString("YourRecipes", resourceCulture);
            }
        }

        public static string RecipeTitleEntryPlaceholder {
            get {
                return ResourceManager.GetString("RecipeTitleEntryPlaceholder", resourceCulture);
            }
        }

        public static string NewRecipe {
            get {
                return ResourceManager.GetString("NewRecipe", resourceCulture);
            }
        }

        public static string MissingInfoRecipe {
            get {
                return ResourceManager.GetString("MissingInfoRecipe", resourceCulture);
            }
        }

        public static string EstimatedTimeEntryPlaceholder {
            get {
                return ResourceManager.GetString("EstimatedTimeEntryPlaceholder", resourceCulture);
            }
        }

        public static string SourceEntryPlaceholder {
            get {
                return ResourceManager.GetString("SourceEntryPlaceholder", resourceCulture);
            }
        }

        public static string GoalEntryPlaceholder {
            get {
                return ResourceManager.GetString("GoalEntryPlaceholder", resourceCulture);
            }
        }

        public static string NameTitleLabel {
            get {
                return ResourceManager.GetString("NameTitleLabel", resourceCulture);
            }
        }

        public static string UserNamePlaceholder {
            get {
                return ResourceManager.GetString("UserNamePlaceholder", resourceCulture);
            }
        }

        public static string EmailAlreadyInUse {
            get {
                return ResourceManager.GetString("EmailAlreadyInUse", resourceCulture);
            }
        }

        public static string FailedLogin {
            get {
                return ResourceManager.GetString("FailedLogin", resourceCulture);
            }
        }

        public static string LinkText {
            get {
                return ResourceManager.GetString("LinkText", resourceCulture);
            }
        }

        public static string Logout {
            get {
                return ResourceManager.GetString("Logout", resourceCulture);
            }
        }

        public static string ResetPassword {
            get {
                return ResourceManager.GetString("ResetPassword", resourceCulture);
            }
        }

        public static string LoginUsingFacebook {
            get {
                return ResourceManager.GetString("LoginUsingFacebook", resourceCulture);
            }
        }

        public static string LoginUsingGoogle {
            get {
                return ResourceManager.GetString("LoginUsingGoogle", resourceCulture);
            }
        }

        public static string OrLoginWithEmail {
            get {
                return ResourceManager.GetString("OrLoginWithEmail", resourceCulture);
            }
        }

        public static string SignUpWithEmail {
            get {
                return ResourceManager.GetString("SignUpWithEmail", resourceCulture);
            }
        }

        public static string SignUpWithFacebook {
            get {
                return ResourceManager.GetString("SignUpWithFacebook", resourceCulture);
            }
        }

        public static string SignUpWithGoogle {
            get {
                return ResourceManager.GetString("SignUpWithGoogle", resourceCulture);
            }
        }

        public static string OrSignUpWithEmail {
            get {
                return ResourceManager.GetString("OrSignUpWithEmail", resourceCulture);
            }
        }

        public static string UnlinkText {
            get {
                return ResourceManager.GetString("UnlinkText", resourceCulture);
            }
        }

        public static string Location {
            get {
                return ResourceManager.GetString("Location", resourceCulture);
            }
        }

        public static string LocationPlaceholder {
            get {
                return ResourceManager.GetString("LocationPlaceholder", resourceCulture);
            }
        }

        public static string BioTitleLabel {
            get {
                return ResourceManager.GetString("BioTitleLabel", resourceCulture);
            }
        }

        public static string UserBioPlaceholder {
            get {
                return ResourceManager.GetString("UserBioPlaceholder", resourceCulture);
            }
        }

        public static string EnterTitleLabel {
            get {
                return ResourceManager.GetString("EnterTitleLabel", resourceCulture);
            }
        }

        public static string EnterNotesLabel {
            get {
                return ResourceManager.GetString("EnterNotesLabel", resourceCulture);
            }
        }

        public static string ProbeAirTempLabelText {
            get {
                return ResourceManager.GetString("ProbeAirTempLabelText", resourceCulture);
            }
        }

        public static string Air {
            get {
                return ResourceManager.GetString("Air", resourceCulture);
            }
        }

        public static string CommentPlaceholder {
            get {
                return ResourceManager.GetString("CommentPlaceholder", resourceCulture);
            }
        }

        public static string Time {
            get {
                return ResourceManager.GetString("Time", resourceCulture);
            }
        }

        public static string FindPeople {
            get {
                return ResourceManager.GetString("FindPeople", resourceCulture);
            }
        }

        public static string Comments {
            get {
                return ResourceManager.GetString("Comments", resourceCulture);
            }
        }

        public static string Devices {
            get {
                return ResourceManager.GetString("Devices", resourceCulture);
            }
        }

        public static string SensorTitleFormat {
            get {
                return ResourceManager.GetString("SensorTitleFormat", resourceCulture);
            }
        }

        public static string Actual {
            get {
                return ResourceManager.GetString("Actual", resourceCulture);
            }
        }

        public static string You {
            get {
                return ResourceManager.GetString("You", resourceCulture);
            }
        }

        public static string Likes {
            get {
                return ResourceManager.GetString("Likes", resourceCulture);
            }
        }

        public static string Like {
            get {
                return ResourceManager.GetString("Like", resourceCulture);
            }
        }

        public static string AddComment {
            get {
                return ResourceManager.GetString("AddComment", resourceCulture);
            }
        }

        public static string View {
            get {
                return ResourceManager.GetString("View", resourceCulture);
            }
        }

        public static string Following {
            get {
                return ResourceManager.GetString("Following", resourceCulture);
            }
        }

        public static string Followers {
            get {
                return ResourceManager.GetString("Followers", resourceCulture);
            }
        }

        public static string FavoritesText {
            get {
                return ResourceManager.GetString("FavoritesText", resourceCulture);
            }
        }

        public static string PopularText {
            get {
                return ResourceManager.GetString("PopularText", resourceCulture);
            }
        }

        public static string GoalText {
            get {
                return ResourceManager.GetString("GoalText", resourceCulture);
            }
        }

        public static string SetGoalText {
            get {
                return ResourceManager.GetString("SetGoalText", resourceCulture);
            }
        }

        public static string MenuColor {
            get {
                return ResourceManager.GetString("MenuColor", resourceCulture);
            }
        }

        public static string NowCooking {
            get {
                return ResourceManager.GetString("NowCooking", resourceCulture);
            }
        }

        public static string TheFeed {
            get {
                return ResourceManager.GetString("TheFeed", resourceCulture);
            }
        }

        public static string Profile {
            get {
                return ResourceManager.GetString("Profile", resourceCulture);
            }
        }

        public static string Metric {
            get {
                return ResourceManager.GetString("Metric", resourceCulture);
            }
        }

        public static string Imperial {
            get {
                return ResourceManager.GetString("Imperial", resourceCulture);
            }
        }

        public static string Details {
            get {
                return ResourceManager.GetString("Details", resourceCulture);
            }
        }
    }
}
