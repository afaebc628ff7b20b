namespace Resto.Front.Api.SellaRel.Resources {
    /// <summary>
    ///   Класс ресурса со строгой типизацией для поиска локализованных строк и прочего.
    /// </summary>
    // Этот класс создан автоматически классом StronglyTypedResourceBuilder
    // с помощью такого средства, как ResGen или Visual Studio.
    // Чтобы добавить или удалить член, измените файл .ResX и снова запустите ResGen
    // с параметром /str или перестройте свой проект VS.
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Language {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Language() {
        }
        
        /// <summary>
        ///   Возвращает кэшированный экземпляр ResourceManager, использованный этим классом.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Resto.Front.Api.SellaRel.Resources.Language", typeof(Language).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Переопределяет свойство CurrentUICulture текущего потока для всех
        ///   обращений к ресурсу с помощью этого класса ресурса со строгой типизацией.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        internal static string _0NResultSum1NVoucherSum2 {
            get {
                return ResourceManager.GetString("_0NResultSum1NVoucherSum2", resourceCulture);
            }
        }
        
        internal static string Amount {
            get {
                return ResourceManager.GetString("Amount", resourceCulture);
            }
        }
        
        internal static string ByCard {
            get {
                return ResourceManager.GetString("ByCard", resourceCulture);
            }
        }
        
        internal static string CannotAuthenticateCheckPinForPluginUser {
            get {
                return ResourceManager.GetString("CannotAuthenticateCheckPinForPluginUser", resourceCulture);
            }
        }
        
        internal static string CanTExecutePaymentWithThisVoucherInformation {
            get {
                return ResourceManager.GetString("CanTExecutePaymentWithThisVoucherInformation", resourceCulture);
            }
        }
        
        internal static string CanTExecutePaymentWithThisVoucherInformationFromCard {
            get {
                return ResourceManager.GetString("CanTExecutePaymentWithThisVoucherInformationFromCard", resourceCulture);
            }
        }
        
        internal static string CanTGetBalanceInformationFromCard {
            get {
                return ResourceManager.GetString("CanTGetBalanceInformationFromCard", resourceCulture);
            }
        }
        
        internal static string CanTMakePaymentActionByCard {
            get {
                return ResourceManager.GetString("CanTMakePaymentActionByCard", resourceCulture);
            }
        }
        
        internal static string CardNumber {
            get {
                return ResourceManager.GetString("CardNumber", resourceCulture);
            }
        }
        
        internal static string ChangeFromOrder0SuccessfulAddedTo1 {
            get {
                return ResourceManager.GetString("ChangeFromOrder0SuccessfulAddedTo1", resourceCulture);
            }
        }
        
        internal static string ChangeFromOrderCanTBeAddedChangeCanTBeLess0 {
            get {
                return ResourceManager.GetString("ChangeFromOrderCanTBeAddedChangeCanTBeLess0", resourceCulture);
            }
        }
        
        internal static string ChangeFromOrderCanTBeAddedDateExpiried {
            get {
                return ResourceManager.GetString("ChangeFromOrderCanTBeAddedDateExpiried", resourceCulture);
            }
        }
        
        internal static string ChangeFromOrderCanTBeAddedThisDiscountAddedInOtherOrder {
            get {
                return ResourceManager.GetString("ChangeFromOrderCanTBeAddedThisDiscountAddedInOtherOrder", resourceCulture);
            }
        }
        
        internal static string CloseSession {
            get {
                return ResourceManager.GetString("CloseSession", resourceCulture);
            }
        }
        
        internal static string ComandoEseguitoCorrettamente {
            get {
                return ResourceManager.GetString("ComandoEseguitoCorrettamente", resourceCulture);
            }
        }
        
        internal static string ComandoInterrottoConLaPressioneDiAnnullo {
            get {
                return ResourceManager.GetString("ComandoInterrottoConLaPressioneDiAnnullo", resourceCulture);
            }
        }
        
        internal static string ComandoNonPermessoNelloStatoDelTerminale {
            get {
                return ResourceManager.GetString("ComandoNonPermessoNelloStatoDelTerminale", resourceCulture);
            }
        }
        
        internal static string ComandoNonPrevisto {
            get {
                return ResourceManager.GetString("ComandoNonPrevisto", resourceCulture);
            }
        }
        
        internal static string DataNotReading {
            get {
                return ResourceManager.GetString("DataNotReading", resourceCulture);
            }
        }
        
        internal static string DebugDeleteAnyBPCartaceo {
            get {
                return ResourceManager.GetString("DebugDeleteAnyBPCartaceo", resourceCulture);
            }
        }
        
        internal static string EM_SystemDoesnTWorkWithZeroSum {
            get {
                return ResourceManager.GetString("EM_SystemDoesnTWorkWithZeroSum", resourceCulture);
            }
        }
        
        internal static string EmergencyVouchersSender {
            get {
                return ResourceManager.GetString("EmergencyVouchersSender", resourceCulture);
            }
        }
        
        internal static string EnterSumVoucher {
            get {
                return ResourceManager.GetString("EnterSumVoucher", resourceCulture);
            }
        }
        
        internal static string GetBalanceCard {
            get {
                return ResourceManager.GetString("GetBalanceCard", resourceCulture);
            }
        }
        
        internal static string GM_NumbersOfVouchersAreEnoughtToOrder {
            get {
                return ResourceManager.GetString("GM_NumbersOfVouchersAreEnoughtToOrder", resourceCulture);
            }
        }
        
        internal static string HostAnswer01HostMessage2 {
            get {
                return ResourceManager.GetString("HostAnswer01HostMessage2", resourceCulture);
            }
        }
        
        internal static string HostAnswerCardCanTRead {
            get {
                return ResourceManager.GetString("HostAnswerCardCanTRead", resourceCulture);
            }
        }
        
        internal static string HostAnswerGT01HostMessage2 {
            get {
                return ResourceManager.GetString("HostAnswerGT01HostMessage2", resourceCulture);
            }
        }
        
        internal static string HostAnswerN0 {
            get {
                return ResourceManager.GetString("HostAnswerN0", resourceCulture);
            }
        }
        
        internal static string HostAnswerN01 {
            get {
                return ResourceManager.GetString("HostAnswerN01", resourceCulture);
            }
        }
        
        internal static string HostAnswerNNoExistsVouchersOrSumEquals000 {
            get {
                return ResourceManager.GetString("HostAnswerNNoExistsVouchersOrSumEquals000", resourceCulture);
            }
        }
        
        internal static string IssuerNonRaggiungibile {
            get {
                return ResourceManager.GetString("IssuerNonRaggiungibile", resourceCulture);
            }
        }
        
        internal static string MenuAddBPCartaceo {
            get {
                return ResourceManager.GetString("MenuAddBPCartaceo", resourceCulture);
            }
        }
        
        internal static string MenuAddBPElettronico {
            get {
                return ResourceManager.GetString("MenuAddBPElettronico", resourceCulture);
            }
        }
        
        internal static string MenuContinue {
            get {
                return ResourceManager.GetString("MenuContinue", resourceCulture);
            }
        }
        
        internal static string MenuDeleteBPCartaceo {
            get {
                return ResourceManager.GetString("MenuDeleteBPCartaceo", resourceCulture);
            }
        }
        
        internal static string NoConnectionToHost {
            get {
                return ResourceManager.GetString("NoConnectionToHost", resourceCulture);
            }
        }
        
        internal static string NonSignificativo {
            get {
                return ResourceManager.GetString("NonSignificativo", resourceCulture);
            }
        }
        
        internal static string OpenSession {
            get {
                return ResourceManager.GetString("OpenSession", resourceCulture);
            }
        }
        
        internal static string PleaseChangeStatusOfThisOrderFromBillToDefaultNew {
            get {
                return ResourceManager.GetString("PleaseChangeStatusOfThisOrderFromBillToDefaultNew", resourceCulture);
            }
        }
        
        internal static string PluginConfiguredTwiceOrMore {
            get {
                return ResourceManager.GetString("PluginConfiguredTwiceOrMore", resourceCulture);
            }
        }
        
        internal static string PluginConfiguredTwiceOrMorePleaseDeleteOther {
            get {
                return ResourceManager.GetString("PluginConfiguredTwiceOrMorePleaseDeleteOther", resourceCulture);
            }
        }
        
        internal static string PrintCartaceo {
            get {
                return ResourceManager.GetString("PrintCartaceo", resourceCulture);
            }
        }
        
        internal static string PrintElettronico {
            get {
                return ResourceManager.GetString("PrintElettronico", resourceCulture);
            }
        }
        
        internal static string PrintReportToCurrentShift {
            get {
                return ResourceManager.GetString("PrintReportToCurrentShift", resourceCulture);
            }
        }
        
        internal static string ProblemiDiComunicazioneConIlGTInTxORx {
            get {
                return ResourceManager.GetString("ProblemiDiComunicazioneConIlGTInTxORx", resourceCulture);
            }
        }
        
        internal static string ProblemiDiConnessioneAlGT {
            get {
                return ResourceManager.GetString("ProblemiDiConnessioneAlGT", resourceCulture);
            }
        }
        
        internal static string Product0WithOpenPriceNotConfiguredDonTForgetCreateThisProductAndWriteIntoConfigurationFile {
            get {
                return ResourceManager.GetString("Product0WithOpenPriceNotConfiguredDonTForgetCreateThisProductAndWriteIntoConfigurationFile", resourceCulture);
            }
        }
        
        internal static string Product0WithOpenPriceNotConfiguredWithOpenPriceNotConfiguredPaymentOperationCanTBeContinued {
            get {
                return ResourceManager.GetString("Product0WithOpenPriceNotConfiguredWithOpenPriceNotConfiguredPaymentOperationCanTBeContinu" +
                        "ed", resourceCulture);
            }
        }
        
        internal static string SellaRel_OrderEditBarcodeScanned_NothingToRead {
            get {
                return ResourceManager.GetString("SellaRel_OrderEditBarcodeScanned_NothingToRead", resourceCulture);
            }
        }
        
        internal static string CalnoZaPaymentProcessor_CollectData_Emitent {
            get {
                return ResourceManager.GetString("CalnoZaPaymentProcessor_CollectData_Emitent", resourceCulture);
            }
        }
        
        internal static string CalnoZaPaymentProcessor_CollectData_Emitent_not_selected_ {
            get {
                return ResourceManager.GetString("CalnoZaPaymentProcessor_CollectData_Emitent_not_selected_", resourceCulture);
            }
        }
        
        internal static string CalnoZaPaymentProcessor_CollectData_EnterCountOfVouchers {
            get {
                return ResourceManager.GetString("CalnoZaPaymentProcessor_CollectData_EnterCountOfVouchers", resourceCulture);
            }
        }
        
        internal static string CalnoZaPaymentProcessor_CollectData_EnterPaperVoucherNumber {
            get {
                return ResourceManager.GetString("CalnoZaPaymentProcessor_CollectData_EnterPaperVoucherNumber", resourceCulture);
            }
        }
        
        internal static string CalnoZaPaymentProcessor_CollectData_InvalidVoucherSum {
            get {
                return ResourceManager.GetString("CalnoZaPaymentProcessor_CollectData_InvalidVoucherSum", resourceCulture);
            }
        }
        
        internal static string CalnoZaPaymentProcessor_CollectData_OperationHaltedByUser {
            get {
                return ResourceManager.GetString("CalnoZaPaymentProcessor_CollectData_OperationHaltedByUser", resourceCulture);
            }
        }
        
        internal static string CalnoZaPaymentProcessor_CollectData_PaperVoucher01HasBeenAddedWithState2 {
            get {
                return ResourceManager.GetString("CalnoZaPaymentProcessor_CollectData_PaperVoucher01HasBeenAddedWithState2", resourceCulture);
            }
        }
        
        internal static string CalnoZaPaymentProcessor_CollectData_SelectVoucherToDelete {
            get {
                return ResourceManager.GetString("CalnoZaPaymentProcessor_CollectData_SelectVoucherToDelete", resourceCulture);
            }
        }
        
        internal static string CalnoZaPaymentProcessor_CollectData_Voucher0HasRefundedWithState1 {
            get {
                return ResourceManager.GetString("CalnoZaPaymentProcessor_CollectData_Voucher0HasRefundedWithState1", resourceCulture);
            }
        }
        
        internal static string CalnoZaPaymentProcessor_CollectData_Vouchers_not_added_ {
            get {
                return ResourceManager.GetString("CalnoZaPaymentProcessor_CollectData_Vouchers_not_added_", resourceCulture);
            }
        }
        
        internal static string CalnoZaPaymentProcessor_CollectData_YouDonTEnterCountOfVouchersValues {
            get {
                return ResourceManager.GetString("CalnoZaPaymentProcessor_CollectData_YouDonTEnterCountOfVouchersValues", resourceCulture);
            }
        }
        
        internal static string CalnoZaPaymentProcessor_Pay_OperationCanTWorkFromPrepayments {
            get {
                return ResourceManager.GetString("CalnoZaPaymentProcessor_Pay_OperationCanTWorkFromPrepayments", resourceCulture);
            }
        }
        
        internal static string CalnoZaPaymentProcessor_ReturnPayment_ReturnPaymentInOrder0FoundedElectronicPaymentTheirCanTBeReturned {
            get {
                return ResourceManager.GetString("CalnoZaPaymentProcessor_ReturnPayment_ReturnPaymentInOrder0FoundedElectronicPaymentTheirC" +
                        "anTBeReturned", resourceCulture);
            }
        }
        
        internal static string SearchReportToOldShift {
            get {
                return ResourceManager.GetString("SearchReportToOldShift", resourceCulture);
            }
        }
        
        internal static string SessionReportCalnoZa {
            get {
                return ResourceManager.GetString("SessionReportCalnoZa", resourceCulture);
            }
        }
        
        internal static string SpecialDishNotConfiguredOperationHalted {
            get {
                return ResourceManager.GetString("SpecialDishNotConfiguredOperationHalted", resourceCulture);
            }
        }
        
        internal static string Sum {
            get {
                return ResourceManager.GetString("Sum", resourceCulture);
            }
        }
        
        internal static string Total {
            get {
                return ResourceManager.GetString("Total", resourceCulture);
            }
        }
        
        internal static string TotalByVouchers {
            get {
                return ResourceManager.GetString("TotalByVouchers", resourceCulture);
            }
        }
        
        internal static string TransazioneApprovata {
            get {
                return ResourceManager.GetString("TransazioneApprovata", resourceCulture);
            }
        }
        
        internal static string TransazioneRifiutata {
            get {
                return ResourceManager.GetString("TransazioneRifiutata", resourceCulture);
            }
        }
        
        internal static string UnknownErrorCode {
            get {
                return ResourceManager.GetString("UnknownErrorCode", resourceCulture);
            }
        }
        
        internal static string Voucher {
            get {
                return ResourceManager.GetString("Voucher", resourceCulture);
            }
        }
        
        internal static string Voucher0HasRefundedWithState1 {
            get {
                return ResourceManager.GetString("Voucher0HasRefundedWithState1", resourceCulture);
            }
        }
        
        internal static string VoucherExistsInSystemPleaseSelectOther {
            get {
                return ResourceManager.GetString("VoucherExistsInSystemPleaseSelectOther", resourceCulture);
            }
        }
        
        internal static string Vouchers {
            get {
                return ResourceManager.GetString("Vouchers", resourceCulture);
            }
        }
        
        internal static string VouchersInOperations {
            get {
                return ResourceManager.GetString("VouchersInOperations", resourceCulture);
            }
        }
        
        internal static string WithOpenPriceNotConfiguredDonTForgetCreateThisProductAndWriteIntoConfigurationFile {
            get {
                return ResourceManager.GetString("WithOpenPriceNotConfiguredDonTForgetCreateThisProductAndWriteIntoConfigurationFile", resourceCulture);
            }
        }
    }
}
