/*
 * Makes the page texts available everywhere through a global using and keeps the Czech texts of
 * the pages as read-only static properties. Sentences holds whole messages and generally holds
 * short labels. Each property returns a fixed literal, so nothing needs setting up before use.
 */
global using CSBeHereResources;

namespace CSBeHereResources
{
    /// <summary>The Czech sentences of the pages.</summary>
    public static class Sentences
    {
        /// <summary>
        /// The text names no version numbers; any page that needs them has to show them itself.
        /// </summary>
        public static string ApplicationVersionDiffersDatabaseVersion => "Verze aplikace neodpovídá verzi databáze";
        public static string BalanceFuture => "Zůstatek do konce roku";
        public static string BalanceOfPreviousDay => "Zůstatek k včerejšku";
        public static string ChybiOpravneniProNastenku => "Chybí oprávnění pro nástěnku";
        public static string DeleteMessage => "Opravdu smazat prezenci?";
        /// <summary>
        /// There are two delete confirmations: DeleteMessage for a presence and this one for a
        /// block presence. A dialog must pick the one that matches what it removes.
        /// </summary>
        public static string DoYouWishDeleteBlockPres => "Opravdu smazat blokovou prezenci?";
        public static string DontAccess => "Nemáte přístup";
        public static string ErrorSavingHolidayChanges => "Změny blokové prezence nelze uložit: překrývá se s jinou blokovou prezencí.";
        public static string MissPermEditPresence => "Chybí oprávnění k úpravě prezence";
        public static string NotSavedDBChangesNotPosVacEdit => "V databázi jsou neuložené změny, blokovou prezenci nelze upravit";
        public static string RequestedPresenceNotFoundRefreshPage => "Požadovaná prezence nebyla nalezena, obnovte stránku";
        public static string ScheduledToTaken => "Naplánováno k čerpání";
        public static string StoredDataOfLoggedUserNotContainAnyModules => "Uložené údaje přihlášeného uživatele neobsahují žádné moduly";
        public static string TakenInMonth => "Čerpáno v měsíci";
        public static string TakenThisYear => "Čerpáno letos";
        /// <summary>
        /// Deleting and editing an authorized block presence have separate refusals, this one and
        /// the next, so each action can say which of the two was refused.
        /// </summary>
        public static string ThisBlockIsAuthorizedCannotDel => "Bloková prezence je autorizována, nelze ji smazat";
        public static string ThisBlockIsAuthorizedCannotEdit => "Bloková prezence je autorizována, nelze ji upravit";
        public static string ThisVacationDoesntExist => "Bloková prezence neexistuje";
        public static string YouDoNotHavePermissionEditBlockActivities => "Nemáte oprávnění upravovat blokové prezence";
        /// <summary>
        /// This refusal is about one block presence; YouDoNotHavePermissionEditBlockActivities is
        /// the general refusal for block presences, so the two should not be swapped.
        /// </summary>
        public static string YouDotHavePermEditBlock => "Nemáte oprávnění upravit tuto blokovou prezenci";
        public static string YouHaveNoAccessToAnyModules => "Nemáte přístup k žádnému modulu";
    }

    /// <summary>The Czech words of the pages.</summary>
    public static class generally
    {
        /// <summary>
        /// These labels carry no numbers or periods; the page that shows them puts the value or
        /// period next to them.
        /// </summary>
        public static string BalanceFor => "Saldo za";
        public static string BalanceOfPreviousDays => "Saldo předchozích dní";
        public static string FirstHalf => "První polovina";
        public static string From => "Od";
        public static string SecondHalf => "Druhá polovina";
        public static string Today => "Dnes";
        public static string TotalSaldo => "Celkové saldo";
    }
}
