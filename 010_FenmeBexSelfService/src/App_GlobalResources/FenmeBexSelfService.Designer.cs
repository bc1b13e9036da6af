using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Resources;

namespace FenmeBex.SelfService.App_GlobalResources
{
    /// <summary>
    /// Strongly typed access to the localized interface texts
    /// </summary>
    [GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [DebuggerNonUserCode]
    internal class FenmeBexSelfService
    {
        private static ResourceManager resourceMan;
        private static CultureInfo resourceCulture;

        internal FenmeBexSelfService()
        {
        }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        internal static ResourceManager ResourceManager
        {
            get
            {
                if (ReferenceEquals(resourceMan, null))
                {
                    ResourceManager manager = new ResourceManager("FenmeBex.SelfService.App_GlobalResources.FenmeBexSelfService", typeof(FenmeBexSelfService).Assembly);
                    resourceMan = manager;
                }
                return resourceMan;
            }
        }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        internal static CultureInfo Culture
        {
            get { return resourceCulture; }
            set { resourceCulture = value; }
        }

        internal static string AccessDeniedStatusDescription
        {
            get { return ResourceManager.GetString("AccessDeniedStatusDescription", resourceCulture); }
        }

        internal static string AccessDeniedStatusTitle
        {
            get { return ResourceManager.GetString("AccessDeniedStatusTitle", resourceCulture); }
        }

        internal static string Activate
        {
            get { return ResourceManager.GetString("Activate", resourceCulture); }
        }

        internal static string ADAccessDeniedErrorMessage
        {
            get { return ResourceManager.GetString("ADAccessDeniedErrorMessage", resourceCulture); }
        }

        internal static string ADConnectionSettingsDescription
        {
            get { return ResourceManager.GetString("ADConnectionSettingsDescription", resourceCulture); }
        }

        internal static string ADConnectionSettingsTitle
        {
            get { return ResourceManager.GetString("ADConnectionSettingsTitle", resourceCulture); }
        }

        internal static string AddButton
        {
            get { return ResourceManager.GetString("AddButton", resourceCulture); }
        }

        internal static string AdditionalPropertyDisplayNamePrefix
        {
            get { return ResourceManager.GetString("AdditionalPropertyDisplayNamePrefix", resourceCulture); }
        }

        internal static string AdditionalPropertyEditorCurrentValues
        {
            get { return ResourceManager.GetString("AdditionalPropertyEditorCurrentValues", resourceCulture); }
        }

        internal static string AdditionalPropertyEditorNewValue
        {
            get { return ResourceManager.GetString("AdditionalPropertyEditorNewValue", resourceCulture); }
        }

        internal static string AdminGroupSettingsDescription
        {
            get { return ResourceManager.GetString("AdminGroupSettingsDescription", resourceCulture); }
        }

        internal static string AdminGroupSettingsTitle
        {
            get { return ResourceManager.GetString("AdminGroupSettingsTitle", resourceCulture); }
        }

        internal static string AdminGroupWithoutCredentialsErrorMessage
        {
            get { return ResourceManager.GetString("AdminGroupWithoutCredentialsErrorMessage", resourceCulture); }
        }

        internal static string AdministratorNotification
        {
            get { return ResourceManager.GetString("AdministratorNotification", resourceCulture); }
        }

        internal static string AllowUsersChangePhotoSize
        {
            get { return ResourceManager.GetString("AllowUsersChangePhotoSize", resourceCulture); }
        }

        internal static string Author
        {
            get { return ResourceManager.GetString("Author", resourceCulture); }
        }

        internal static string Available
        {
            get { return ResourceManager.GetString("Available", resourceCulture); }
        }

        internal static string AvailablePropertyListCannotUpdateErrorMessage
        {
            get { return ResourceManager.GetString("AvailablePropertyListCannotUpdateErrorMessage", resourceCulture); }
        }

        internal static string AvailablePropertyListDoesNotExistErrorMessage
        {
            get { return ResourceManager.GetString("AvailablePropertyListDoesNotExistErrorMessage", resourceCulture); }
        }

        internal static string AvailablePropertyListUpdated
        {
            get { return ResourceManager.GetString("AvailablePropertyListUpdated", resourceCulture); }
        }

        internal static string BoolControlNo
        {
            get { return ResourceManager.GetString("BoolControlNo", resourceCulture); }
        }

        internal static string BoolControlNotSet
        {
            get { return ResourceManager.GetString("BoolControlNotSet", resourceCulture); }
        }

        internal static string BoolControlYes
        {
            get { return ResourceManager.GetString("BoolControlYes", resourceCulture); }
        }

        internal static string Bytes
        {
            get { return ResourceManager.GetString("Bytes", resourceCulture); }
        }

        internal static string CancelButton
        {
            get { return ResourceManager.GetString("CancelButton", resourceCulture); }
        }

        internal static string CannotLoadUserInformationErrorMessage
        {
            get { return ResourceManager.GetString("CannotLoadUserInformationErrorMessage", resourceCulture); }
        }

        internal static string CannotSaveChangesErrorMessage
        {
            get { return ResourceManager.GetString("CannotSaveChangesErrorMessage", resourceCulture); }
        }

        internal static string CannotUpdateAvailablePropertyListErrorMessage
        {
            get { return ResourceManager.GetString("CannotUpdateAvailablePropertyListErrorMessage", resourceCulture); }
        }

        internal static string ChangeButton
        {
            get { return ResourceManager.GetString("ChangeButton", resourceCulture); }
        }

        internal static string ChangeFail
        {
            get { return ResourceManager.GetString("ChangeFail", resourceCulture); }
        }

        internal static string ChangePropertiesPageTitle
        {
            get { return ResourceManager.GetString("ChangePropertiesPageTitle", resourceCulture); }
        }

        internal static string ChangeSuccess
        {
            get { return ResourceManager.GetString("ChangeSuccess", resourceCulture); }
        }

        internal static string ChangeUserButton
        {
            get { return ResourceManager.GetString("ChangeUserButton", resourceCulture); }
        }

        internal static string ChoiceControlFillInRequest
        {
            get { return ResourceManager.GetString("ChoiceControlFillInRequest", resourceCulture); }
        }

        internal static string Days
        {
            get { return ResourceManager.GetString("Days", resourceCulture); }
        }

        internal static string Deactivate
        {
            get { return ResourceManager.GetString("Deactivate", resourceCulture); }
        }

        internal static string DeleteButton
        {
            get { return ResourceManager.GetString("DeleteButton", resourceCulture); }
        }

        internal static string DeleteOrModifyListErrorMessage
        {
            get { return ResourceManager.GetString("DeleteOrModifyListErrorMessage", resourceCulture); }
        }

        internal static string DeployedManyServers
        {
            get { return ResourceManager.GetString("DeployedManyServers", resourceCulture); }
        }

        internal static string DeployedOneServer
        {
            get { return ResourceManager.GetString("DeployedOneServer", resourceCulture); }
        }

        internal static string DisplayName
        {
            get { return ResourceManager.GetString("DisplayName", resourceCulture); }
        }

        internal static string DisplayNameAboutMe
        {
            get { return ResourceManager.GetString("DisplayNameAboutMe", resourceCulture); }
        }

        internal static string DisplayNameCity
        {
            get { return ResourceManager.GetString("DisplayNameCity", resourceCulture); }
        }

        internal static string DisplayNameCompany
        {
            get { return ResourceManager.GetString("DisplayNameCompany", resourceCulture); }
        }

        internal static string DisplayNameCountryRegion
        {
            get { return ResourceManager.GetString("DisplayNameCountryRegion", resourceCulture); }
        }

        internal static string DisplayNameDepartment
        {
            get { return ResourceManager.GetString("DisplayNameDepartment", resourceCulture); }
        }

        internal static string DisplayNameDescription
        {
            get { return ResourceManager.GetString("DisplayNameDescription", resourceCulture); }
        }

        internal static string DisplayNameDisplayName
        {
            get { return ResourceManager.GetString("DisplayNameDisplayName", resourceCulture); }
        }

        internal static string DisplayNameEmail
        {
            get { return ResourceManager.GetString("DisplayNameEmail", resourceCulture); }
        }

        internal static string DisplayNameFax
        {
            get { return ResourceManager.GetString("DisplayNameFax", resourceCulture); }
        }

        internal static string DisplayNameFirstName
        {
            get { return ResourceManager.GetString("DisplayNameFirstName", resourceCulture); }
        }

        internal static string DisplayNameHome
        {
            get { return ResourceManager.GetString("DisplayNameHome", resourceCulture); }
        }

        internal static string DisplayNameInitials
        {
            get { return ResourceManager.GetString("DisplayNameInitials", resourceCulture); }
        }

        internal static string DisplayNameIPPhone
        {
            get { return ResourceManager.GetString("DisplayNameIPPhone", resourceCulture); }
        }

        internal static string DisplayNameJobTitle
        {
            get { return ResourceManager.GetString("DisplayNameJobTitle", resourceCulture); }
        }

        internal static string DisplayNameLastName
        {
            get { return ResourceManager.GetString("DisplayNameLastName", resourceCulture); }
        }

        internal static string DisplayNameManager
        {
            get { return ResourceManager.GetString("DisplayNameManager", resourceCulture); }
        }

        internal static string DisplayNameMobile
        {
            get { return ResourceManager.GetString("DisplayNameMobile", resourceCulture); }
        }

        internal static string DisplayNameNotes
        {
            get { return ResourceManager.GetString("DisplayNameNotes", resourceCulture); }
        }

        internal static string DisplayNameOffice
        {
            get { return ResourceManager.GetString("DisplayNameOffice", resourceCulture); }
        }

        internal static string DisplayNamePager
        {
            get { return ResourceManager.GetString("DisplayNamePager", resourceCulture); }
        }

        internal static string DisplayNamePhoto
        {
            get { return ResourceManager.GetString("DisplayNamePhoto", resourceCulture); }
        }

        internal static string DisplayNamePOBox
        {
            get { return ResourceManager.GetString("DisplayNamePOBox", resourceCulture); }
        }

        internal static string DisplayNameSIPAddress
        {
            get { return ResourceManager.GetString("DisplayNameSIPAddress", resourceCulture); }
        }

        internal static string DisplayNameStateProvince
        {
            get { return ResourceManager.GetString("DisplayNameStateProvince", resourceCulture); }
        }

        internal static string DisplayNameStreet
        {
            get { return ResourceManager.GetString("DisplayNameStreet", resourceCulture); }
        }

        internal static string DisplayNameTelephone
        {
            get { return ResourceManager.GetString("DisplayNameTelephone", resourceCulture); }
        }

        internal static string DisplayNameTitle
        {
            get { return ResourceManager.GetString("DisplayNameTitle", resourceCulture); }
        }

        internal static string DisplayNameWebPage
        {
            get { return ResourceManager.GetString("DisplayNameWebPage", resourceCulture); }
        }

        internal static string DisplayNameZipPostalCode
        {
            get { return ResourceManager.GetString("DisplayNameZipPostalCode", resourceCulture); }
        }

        internal static string EditButton
        {
            get { return ResourceManager.GetString("EditButton", resourceCulture); }
        }

        internal static string EditLayoutButton
        {
            get { return ResourceManager.GetString("EditLayoutButton", resourceCulture); }
        }

        internal static string EditPropertiesButton
        {
            get { return ResourceManager.GetString("EditPropertiesButton", resourceCulture); }
        }

        internal static string EmailImmediateChangesSubject
        {
            get { return ResourceManager.GetString("EmailImmediateChangesSubject", resourceCulture); }
        }

        internal static string EmailSummaryChangesSubject
        {
            get { return ResourceManager.GetString("EmailSummaryChangesSubject", resourceCulture); }
        }

        internal static string EmptyFieldErrorMessage
        {
            get { return ResourceManager.GetString("EmptyFieldErrorMessage", resourceCulture); }
        }

        internal static string FailDetails
        {
            get { return ResourceManager.GetString("FailDetails", resourceCulture); }
        }

        internal static string FailedChangeAttempts
        {
            get { return ResourceManager.GetString("FailedChangeAttempts", resourceCulture); }
        }

        internal static string FilterWithoutCredentialsErrorMessage
        {
            get { return ResourceManager.GetString("FilterWithoutCredentialsErrorMessage", resourceCulture); }
        }

        internal static string IntegerFieldBetweenErrorMessage
        {
            get { return ResourceManager.GetString("IntegerFieldBetweenErrorMessage", resourceCulture); }
        }

        internal static string IntegerFieldErrorMessage
        {
            get { return ResourceManager.GetString("IntegerFieldErrorMessage", resourceCulture); }
        }

        internal static string IntegerFieldGreaterErrorMessage
        {
            get { return ResourceManager.GetString("IntegerFieldGreaterErrorMessage", resourceCulture); }
        }

        internal static string IntegerFieldLessErrorMessage
        {
            get { return ResourceManager.GetString("IntegerFieldLessErrorMessage", resourceCulture); }
        }

        internal static string InvalidPasswordErrorMessage
        {
            get { return ResourceManager.GetString("InvalidPasswordErrorMessage", resourceCulture); }
        }

        internal static string InvalidUsernameOrPasswordErrorMessage
        {
            get { return ResourceManager.GetString("InvalidUsernameOrPasswordErrorMessage", resourceCulture); }
        }

        internal static string LicensesDifferentKeyTypesErrorMessage
        {
            get { return ResourceManager.GetString("LicensesDifferentKeyTypesErrorMessage", resourceCulture); }
        }

        internal static string LicensesKeyAdded
        {
            get { return ResourceManager.GetString("LicensesKeyAdded", resourceCulture); }
        }

        internal static string LicensesKeyInvalid
        {
            get { return ResourceManager.GetString("LicensesKeyInvalid", resourceCulture); }
        }

        internal static string LicensesKeyRemoved
        {
            get { return ResourceManager.GetString("LicensesKeyRemoved", resourceCulture); }
        }

        internal static string LicensesSettingsDescription
        {
            get { return ResourceManager.GetString("LicensesSettingsDescription", resourceCulture); }
        }

        internal static string LicensesSettingsTitle
        {
            get { return ResourceManager.GetString("LicensesSettingsTitle", resourceCulture); }
        }

        internal static string LicensesTrialKeyAlreadyUsedErrorMessage
        {
            get { return ResourceManager.GetString("LicensesTrialKeyAlreadyUsedErrorMessage", resourceCulture); }
        }

        internal static string LinkSettingsDescription
        {
            get { return ResourceManager.GetString("LinkSettingsDescription", resourceCulture); }
        }

        internal static string LinkSettingsTitle
        {
            get { return ResourceManager.GetString("LinkSettingsTitle", resourceCulture); }
        }

        internal static string LogEntries
        {
            get { return ResourceManager.GetString("LogEntries", resourceCulture); }
        }

        internal static string LogListDoesNotExistErrorMessage
        {
            get { return ResourceManager.GetString("LogListDoesNotExistErrorMessage", resourceCulture); }
        }

        internal static string LogsDeleteOlderThan
        {
            get { return ResourceManager.GetString("LogsDeleteOlderThan", resourceCulture); }
        }

        internal static string LogsFromTo
        {
            get { return ResourceManager.GetString("LogsFromTo", resourceCulture); }
        }

        internal static string LogsListPopupTitle
        {
            get { return ResourceManager.GetString("LogsListPopupTitle", resourceCulture); }
        }

        internal static string LogsMaximumCount
        {
            get { return ResourceManager.GetString("LogsMaximumCount", resourceCulture); }
        }

        internal static string LogsNoActivity
        {
            get { return ResourceManager.GetString("LogsNoActivity", resourceCulture); }
        }

        internal static string LogsSendPeriodDaily
        {
            get { return ResourceManager.GetString("LogsSendPeriodDaily", resourceCulture); }
        }

        internal static string LogsSendPeriodImmediately
        {
            get { return ResourceManager.GetString("LogsSendPeriodImmediately", resourceCulture); }
        }

        internal static string LogsSendPeriodMonthly
        {
            get { return ResourceManager.GetString("LogsSendPeriodMonthly", resourceCulture); }
        }

        internal static string LogsSendPeriodNever
        {
            get { return ResourceManager.GetString("LogsSendPeriodNever", resourceCulture); }
        }

        internal static string LogsSendPeriodWeekly
        {
            get { return ResourceManager.GetString("LogsSendPeriodWeekly", resourceCulture); }
        }

        internal static string LogsSendSummaryPeriod
        {
            get { return ResourceManager.GetString("LogsSendSummaryPeriod", resourceCulture); }
        }

        internal static string LogsSendSummaryTo
        {
            get { return ResourceManager.GetString("LogsSendSummaryTo", resourceCulture); }
        }

        internal static string LogsSettingsCheckboxTitle
        {
            get { return ResourceManager.GetString("LogsSettingsCheckboxTitle", resourceCulture); }
        }

        internal static string LogsSettingsDescription
        {
            get { return ResourceManager.GetString("LogsSettingsDescription", resourceCulture); }
        }

        internal static string ManyEmailFormatErrorMessage
        {
            get { return ResourceManager.GetString("ManyEmailFormatErrorMessage", resourceCulture); }
        }

        internal static string MaximumHeight
        {
            get { return ResourceManager.GetString("MaximumHeight", resourceCulture); }
        }

        internal static string MaximumHeightEmptyErrorMessage
        {
            get { return ResourceManager.GetString("MaximumHeightEmptyErrorMessage", resourceCulture); }
        }

        internal static string MaximumHeightOutOfRangeErrorMessage
        {
            get { return ResourceManager.GetString("MaximumHeightOutOfRangeErrorMessage", resourceCulture); }
        }

        internal static string MaximumSize
        {
            get { return ResourceManager.GetString("MaximumSize", resourceCulture); }
        }

        internal static string MaximumWidth
        {
            get { return ResourceManager.GetString("MaximumWidth", resourceCulture); }
        }

        internal static string MaximumWidthEmptyErrorMessage
        {
            get { return ResourceManager.GetString("MaximumWidthEmptyErrorMessage", resourceCulture); }
        }

        internal static string MaximumWidthOutOfRangeErrorMessage
        {
            get { return ResourceManager.GetString("MaximumWidthOutOfRangeErrorMessage", resourceCulture); }
        }

        internal static string NaturalNumberValidationErrorMessage
        {
            get { return ResourceManager.GetString("NaturalNumberValidationErrorMessage", resourceCulture); }
        }

        internal static string NumberFieldBetweenErrorMessage
        {
            get { return ResourceManager.GetString("NumberFieldBetweenErrorMessage", resourceCulture); }
        }

        internal static string NumberFieldErrorMessage
        {
            get { return ResourceManager.GetString("NumberFieldErrorMessage", resourceCulture); }
        }

        internal static string NumberFieldGreaterErrorMessage
        {
            get { return ResourceManager.GetString("NumberFieldGreaterErrorMessage", resourceCulture); }
        }

        internal static string NumberFieldLessErrorMessage
        {
            get { return ResourceManager.GetString("NumberFieldLessErrorMessage", resourceCulture); }
        }

        internal static string OKButton
        {
            get { return ResourceManager.GetString("OKButton", resourceCulture); }
        }

        internal static string OutOfRangeErrorMessage
        {
            get { return ResourceManager.GetString("OutOfRangeErrorMessage", resourceCulture); }
        }

        internal static string PageTitleSettings
        {
            get { return ResourceManager.GetString("PageTitleSettings", resourceCulture); }
        }

        internal static string Password
        {
            get { return ResourceManager.GetString("Password", resourceCulture); }
        }

        internal static string PasswordRequest
        {
            get { return ResourceManager.GetString("PasswordRequest", resourceCulture); }
        }

        internal static string PersonalActionAbsoluteUrlChoice
        {
            get { return ResourceManager.GetString("PersonalActionAbsoluteUrlChoice", resourceCulture); }
        }

        internal static string PersonalActionDefaultUrlChoice
        {
            get { return ResourceManager.GetString("PersonalActionDefaultUrlChoice", resourceCulture); }
        }

        internal static string PersonalActionDescription
        {
            get { return ResourceManager.GetString("PersonalActionDescription", resourceCulture); }
        }

        internal static string PersonalActionDescriptionSettings
        {
            get { return ResourceManager.GetString("PersonalActionDescriptionSettings", resourceCulture); }
        }

        internal static string PersonalActionRelativeUrlChoice
        {
            get { return ResourceManager.GetString("PersonalActionRelativeUrlChoice", resourceCulture); }
        }

        internal static string PersonalActionTitle
        {
            get { return ResourceManager.GetString("PersonalActionTitle", resourceCulture); }
        }

        internal static string PersonalActionTitleSettings
        {
            get { return ResourceManager.GetString("PersonalActionTitleSettings", resourceCulture); }
        }

        internal static string PersonalActionUrlSettings
        {
            get { return ResourceManager.GetString("PersonalActionUrlSettings", resourceCulture); }
        }

        internal static string PhotoEditorAccessDenied
        {
            get { return ResourceManager.GetString("PhotoEditorAccessDenied", resourceCulture); }
        }

        internal static string PhotoEditorADPhoto
        {
            get { return ResourceManager.GetString("PhotoEditorADPhoto", resourceCulture); }
        }

        internal static string PhotoEditorBadFormatErrorMessage
        {
            get { return ResourceManager.GetString("PhotoEditorBadFormatErrorMessage", resourceCulture); }
        }

        internal static string PhotoEditorFailedCompressionErrorMessage
        {
            get { return ResourceManager.GetString("PhotoEditorFailedCompressionErrorMessage", resourceCulture); }
        }

        internal static string PhotoEditorNewADPhotoRequest
        {
            get { return ResourceManager.GetString("PhotoEditorNewADPhotoRequest", resourceCulture); }
        }

        internal static string PhotoEditorNewPhotoRequest
        {
            get { return ResourceManager.GetString("PhotoEditorNewPhotoRequest", resourceCulture); }
        }

        internal static string PhotoEditorPopupTitle
        {
            get { return ResourceManager.GetString("PhotoEditorPopupTitle", resourceCulture); }
        }

        internal static string PhotoEditorSPPhoto
        {
            get { return ResourceManager.GetString("PhotoEditorSPPhoto", resourceCulture); }
        }

        internal static string PhotoEditorSuccesfullCopyMessage
        {
            get { return ResourceManager.GetString("PhotoEditorSuccesfullCopyMessage", resourceCulture); }
        }

        internal static string PhotoEditorSuccesfullUploadMessage
        {
            get { return ResourceManager.GetString("PhotoEditorSuccesfullUploadMessage", resourceCulture); }
        }

        internal static string PhotoEditorTooLargeErrorMessage
        {
            get { return ResourceManager.GetString("PhotoEditorTooLargeErrorMessage", resourceCulture); }
        }

        internal static string PhotoSettingsDescription
        {
            get { return ResourceManager.GetString("PhotoSettingsDescription", resourceCulture); }
        }

        internal static string PhotoSettingsShowAll
        {
            get { return ResourceManager.GetString("PhotoSettingsShowAll", resourceCulture); }
        }

        internal static string PhotoSettingsShowOne
        {
            get { return ResourceManager.GetString("PhotoSettingsShowOne", resourceCulture); }
        }

        internal static string PhotoSettingsTitle
        {
            get { return ResourceManager.GetString("PhotoSettingsTitle", resourceCulture); }
        }

        internal static string PhotoSettingsUpdateAD
        {
            get { return ResourceManager.GetString("PhotoSettingsUpdateAD", resourceCulture); }
        }

        internal static string PhotoSettingsUpdateAll
        {
            get { return ResourceManager.GetString("PhotoSettingsUpdateAll", resourceCulture); }
        }

        internal static string PhotoSettingsUpdateSP
        {
            get { return ResourceManager.GetString("PhotoSettingsUpdateSP", resourceCulture); }
        }

        internal static string PhotoSettingsUpdateUPS
        {
            get { return ResourceManager.GetString("PhotoSettingsUpdateUPS", resourceCulture); }
        }

        internal static string Pixels
        {
            get { return ResourceManager.GetString("Pixels", resourceCulture); }
        }

        internal static string PropertiesAndTabsSettingsDescription
        {
            get { return ResourceManager.GetString("PropertiesAndTabsSettingsDescription", resourceCulture); }
        }

        internal static string PropertiesAndTabsSettingsTitle
        {
            get { return ResourceManager.GetString("PropertiesAndTabsSettingsTitle", resourceCulture); }
        }

        internal static string PropertiesListPopupTitle
        {
            get { return ResourceManager.GetString("PropertiesListPopupTitle", resourceCulture); }
        }

        internal static string PropertiesValidationErrorMessage
        {
            get { return ResourceManager.GetString("PropertiesValidationErrorMessage", resourceCulture); }
        }

        internal static string PropertyEditorAdditionalProperty
        {
            get { return ResourceManager.GetString("PropertyEditorAdditionalProperty", resourceCulture); }
        }

        internal static string PropertyEditorAdvancedAttributes
        {
            get { return ResourceManager.GetString("PropertyEditorAdvancedAttributes", resourceCulture); }
        }

        internal static string PropertyEditorAllowFillInChoices
        {
            get { return ResourceManager.GetString("PropertyEditorAllowFillInChoices", resourceCulture); }
        }

        internal static string PropertyEditorCommonAttributes
        {
            get { return ResourceManager.GetString("PropertyEditorCommonAttributes", resourceCulture); }
        }

        internal static string PropertyEditorDescription
        {
            get { return ResourceManager.GetString("PropertyEditorDescription", resourceCulture); }
        }

        internal static string PropertyEditorDisplayName
        {
            get { return ResourceManager.GetString("PropertyEditorDisplayName", resourceCulture); }
        }

        internal static string PropertyEditorDisplayNameEmpty
        {
            get { return ResourceManager.GetString("PropertyEditorDisplayNameEmpty", resourceCulture); }
        }

        internal static string PropertyEditorDisplayNameExists
        {
            get { return ResourceManager.GetString("PropertyEditorDisplayNameExists", resourceCulture); }
        }

        internal static string PropertyEditorEditorType
        {
            get { return ResourceManager.GetString("PropertyEditorEditorType", resourceCulture); }
        }

        internal static string PropertyEditorListOfPredefinedValuesNotSelectedErrorMessage
        {
            get { return ResourceManager.GetString("PropertyEditorListOfPredefinedValuesNotSelectedErrorMessage", resourceCulture); }
        }

        internal static string PropertyEditorListOfPredefinedValuesRequest
        {
            get { return ResourceManager.GetString("PropertyEditorListOfPredefinedValuesRequest", resourceCulture); }
        }

        internal static string PropertyEditorNumberOfRows
        {
            get { return ResourceManager.GetString("PropertyEditorNumberOfRows", resourceCulture); }
        }

        internal static string PropertyEditorNumberOfRowsOutOfRangeErrorMessage
        {
            get { return ResourceManager.GetString("PropertyEditorNumberOfRowsOutOfRangeErrorMessage", resourceCulture); }
        }

        internal static string PropertyEditorPopupTitle
        {
            get { return ResourceManager.GetString("PropertyEditorPopupTitle", resourceCulture); }
        }

        internal static string PropertyEditorPredefinedValues
        {
            get { return ResourceManager.GetString("PropertyEditorPredefinedValues", resourceCulture); }
        }

        internal static string PropertyEditorPredefinedValuesEmptyErrorMessage
        {
            get { return ResourceManager.GetString("PropertyEditorPredefinedValuesEmptyErrorMessage", resourceCulture); }
        }

        internal static string PropertyEditorPredefinedValuesRequest
        {
            get { return ResourceManager.GetString("PropertyEditorPredefinedValuesRequest", resourceCulture); }
        }

        internal static string PropertyEditorPropertyName
        {
            get { return ResourceManager.GetString("PropertyEditorPropertyName", resourceCulture); }
        }

        internal static string PropertyEditorReadonly
        {
            get { return ResourceManager.GetString("PropertyEditorReadonly", resourceCulture); }
        }

        internal static string PropertyEditorRegex
        {
            get { return ResourceManager.GetString("PropertyEditorRegex", resourceCulture); }
        }

        internal static string PropertyEditorRegexErrorEmptyErrorMessage
        {
            get { return ResourceManager.GetString("PropertyEditorRegexErrorEmptyErrorMessage", resourceCulture); }
        }

        internal static string PropertyEditorRegexErrorRequest
        {
            get { return ResourceManager.GetString("PropertyEditorRegexErrorRequest", resourceCulture); }
        }

        internal static string PropertyEditorRegexRequest
        {
            get { return ResourceManager.GetString("PropertyEditorRegexRequest", resourceCulture); }
        }

        internal static string PropertyEditorRegexSelectRequest
        {
            get { return ResourceManager.GetString("PropertyEditorRegexSelectRequest", resourceCulture); }
        }

        internal static string PropertyEditorRequired
        {
            get { return ResourceManager.GetString("PropertyEditorRequired", resourceCulture); }
        }

        internal static string PropertyEditorSource
        {
            get { return ResourceManager.GetString("PropertyEditorSource", resourceCulture); }
        }

        internal static string PropertyEditorThereIsNoAdditionalProperty
        {
            get { return ResourceManager.GetString("PropertyEditorThereIsNoAdditionalProperty", resourceCulture); }
        }

        internal static string PropertyEditorThereIsNoUnusedPropertiesMessage
        {
            get { return ResourceManager.GetString("PropertyEditorThereIsNoUnusedPropertiesMessage", resourceCulture); }
        }

        internal static string PropertyEditorUsePredefinedValues
        {
            get { return ResourceManager.GetString("PropertyEditorUsePredefinedValues", resourceCulture); }
        }

        internal static string PropertyListDoesNotExistErrorMessage
        {
            get { return ResourceManager.GetString("PropertyListDoesNotExistErrorMessage", resourceCulture); }
        }

        internal static string PropertyName
        {
            get { return ResourceManager.GetString("PropertyName", resourceCulture); }
        }

        internal static string ReadonlySPPropertyErrorMessage
        {
            get { return ResourceManager.GetString("ReadonlySPPropertyErrorMessage", resourceCulture); }
        }

        internal static string RedirectToPreviousPageSettings
        {
            get { return ResourceManager.GetString("RedirectToPreviousPageSettings", resourceCulture); }
        }

        internal static string RegexErrorEmail
        {
            get { return ResourceManager.GetString("RegexErrorEmail", resourceCulture); }
        }

        internal static string RegexErrorPhone
        {
            get { return ResourceManager.GetString("RegexErrorPhone", resourceCulture); }
        }

        internal static string RegexErrorURL
        {
            get { return ResourceManager.GetString("RegexErrorURL", resourceCulture); }
        }

        internal static string RegexNameEmail
        {
            get { return ResourceManager.GetString("RegexNameEmail", resourceCulture); }
        }

        internal static string RegexNamePhone
        {
            get { return ResourceManager.GetString("RegexNamePhone", resourceCulture); }
        }

        internal static string RegexNameURL
        {
            get { return ResourceManager.GetString("RegexNameURL", resourceCulture); }
        }

        internal static string RemoveButton
        {
            get { return ResourceManager.GetString("RemoveButton", resourceCulture); }
        }

        internal static string SaveButton
        {
            get { return ResourceManager.GetString("SaveButton", resourceCulture); }
        }

        internal static string SaveChangesSuccessMessage
        {
            get { return ResourceManager.GetString("SaveChangesSuccessMessage", resourceCulture); }
        }

        internal static string SelectUserRequest
        {
            get { return ResourceManager.GetString("SelectUserRequest", resourceCulture); }
        }

        internal static string SelfServiceDisabled
        {
            get { return ResourceManager.GetString("SelfServiceDisabled", resourceCulture); }
        }

        internal static string ServerIsNotInADErrorMessage
        {
            get { return ResourceManager.GetString("ServerIsNotInADErrorMessage", resourceCulture); }
        }

        internal static string SettingsPageTitle
        {
            get { return ResourceManager.GetString("SettingsPageTitle", resourceCulture); }
        }

        internal static string State
        {
            get { return ResourceManager.GetString("State", resourceCulture); }
        }

        internal static string SubmitButton
        {
            get { return ResourceManager.GetString("SubmitButton", resourceCulture); }
        }

        internal static string SucceededChanges
        {
            get { return ResourceManager.GetString("SucceededChanges", resourceCulture); }
        }

        internal static string TabEditorAddProperty
        {
            get { return ResourceManager.GetString("TabEditorAddProperty", resourceCulture); }
        }

        internal static string TabEditorDownProperty
        {
            get { return ResourceManager.GetString("TabEditorDownProperty", resourceCulture); }
        }

        internal static string TabEditorRemoveProperty
        {
            get { return ResourceManager.GetString("TabEditorRemoveProperty", resourceCulture); }
        }

        internal static string TabEditorUpProperty
        {
            get { return ResourceManager.GetString("TabEditorUpProperty", resourceCulture); }
        }

        internal static string TabListDoesNotExistErrorMessage
        {
            get { return ResourceManager.GetString("TabListDoesNotExistErrorMessage", resourceCulture); }
        }

        internal static string TabNameAddress
        {
            get { return ResourceManager.GetString("TabNameAddress", resourceCulture); }
        }

        internal static string TabNameGeneral
        {
            get { return ResourceManager.GetString("TabNameGeneral", resourceCulture); }
        }

        internal static string TabNameOrganization
        {
            get { return ResourceManager.GetString("TabNameOrganization", resourceCulture); }
        }

        internal static string TabNameTelephones
        {
            get { return ResourceManager.GetString("TabNameTelephones", resourceCulture); }
        }

        internal static string TabsListPopupTitle
        {
            get { return ResourceManager.GetString("TabsListPopupTitle", resourceCulture); }
        }

        internal static string TimeStamp
        {
            get { return ResourceManager.GetString("TimeStamp", resourceCulture); }
        }

        internal static string TrialHasExpired
        {
            get { return ResourceManager.GetString("TrialHasExpired", resourceCulture); }
        }

        internal static string TrialHasExpiredRich
        {
            get { return ResourceManager.GetString("TrialHasExpiredRich", resourceCulture); }
        }

        internal static string TrialModeManyDays
        {
            get { return ResourceManager.GetString("TrialModeManyDays", resourceCulture); }
        }

        internal static string TrialModeManyDaysRich
        {
            get { return ResourceManager.GetString("TrialModeManyDaysRich", resourceCulture); }
        }

        internal static string TrialModeOneDay
        {
            get { return ResourceManager.GetString("TrialModeOneDay", resourceCulture); }
        }

        internal static string TrialModeOneDayRich
        {
            get { return ResourceManager.GetString("TrialModeOneDayRich", resourceCulture); }
        }

        internal static string UpdateAvailablePropertiesButton
        {
            get { return ResourceManager.GetString("UpdateAvailablePropertiesButton", resourceCulture); }
        }

        internal static string UploadButton
        {
            get { return ResourceManager.GetString("UploadButton", resourceCulture); }
        }

        internal static string UrlControlDescriptionRequest
        {
            get { return ResourceManager.GetString("UrlControlDescriptionRequest", resourceCulture); }
        }

        internal static string UrlControlEmptyErrorMessage
        {
            get { return ResourceManager.GetString("UrlControlEmptyErrorMessage", resourceCulture); }
        }

        internal static string UrlControlTestRequest
        {
            get { return ResourceManager.GetString("UrlControlTestRequest", resourceCulture); }
        }

        internal static string UrlControlURLRequest
        {
            get { return ResourceManager.GetString("UrlControlURLRequest", resourceCulture); }
        }

        internal static string UseAdvancedPhotoEditor
        {
            get { return ResourceManager.GetString("UseAdvancedPhotoEditor", resourceCulture); }
        }

        internal static string User
        {
            get { return ResourceManager.GetString("User", resourceCulture); }
        }

        internal static string UserIsNotInADErrorMessage
        {
            get { return ResourceManager.GetString("UserIsNotInADErrorMessage", resourceCulture); }
        }

        internal static string Username
        {
            get { return ResourceManager.GetString("Username", resourceCulture); }
        }

        internal static string UsernameFormatErrorMessage
        {
            get { return ResourceManager.GetString("UsernameFormatErrorMessage", resourceCulture); }
        }

        internal static string ValueAfterChange
        {
            get { return ResourceManager.GetString("ValueAfterChange", resourceCulture); }
        }

        internal static string ValueBeforeChange
        {
            get { return ResourceManager.GetString("ValueBeforeChange", resourceCulture); }
        }

        internal static string Version
        {
            get { return ResourceManager.GetString("Version", resourceCulture); }
        }

        internal static string ViewLogsButton
        {
            get { return ResourceManager.GetString("ViewLogsButton", resourceCulture); }
        }

        internal static string WebPartAccessAllow
        {
            get { return ResourceManager.GetString("WebPartAccessAllow", resourceCulture); }
        }

        internal static string WebPartAccessDisallow
        {
            get { return ResourceManager.GetString("WebPartAccessDisallow", resourceCulture); }
        }

        internal static string WebPartAccessSettingsDescription
        {
            get { return ResourceManager.GetString("WebPartAccessSettingsDescription", resourceCulture); }
        }

        internal static string WebPartAccessSettingsTitle
        {
            get { return ResourceManager.GetString("WebPartAccessSettingsTitle", resourceCulture); }
        }

        internal static string WorkflowSettingsDescription
        {
            get { return ResourceManager.GetString("WorkflowSettingsDescription", resourceCulture); }
        }

        internal static string WorkflowSettingsRequest
        {
            get { return ResourceManager.GetString("WorkflowSettingsRequest", resourceCulture); }
        }

        internal static string WorkflowSettingsTitle
        {
            get { return ResourceManager.GetString("WorkflowSettingsTitle", resourceCulture); }
        }
    }
}
