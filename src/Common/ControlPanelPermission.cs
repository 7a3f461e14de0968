namespace Common;

/// <summary>
/// What a control panel user may do. Each member is its own bit; the user's permissions claim
/// carries their sum, and no member is 0, so the default value means none.
/// </summary>
[Flags]
public enum ControlPanelPermission
{
    AccountLiveOpsAdmin = 1 << 0,
    AccountLiveOpsView = 1 << 1,
    Api = 1 << 2,
    CanManageUsers = 1 << 3,
    EditServerLocationConfiguration = 1 << 4,
    GameData = 1 << 5,
    GetInternalTransactions = 1 << 6,
    IndividualCharactersAndNftsList = 1 << 7,
    ItemMgmtEnable = 1 << 8,
    ItemMgmtView = 1 << 9,
    ManageRole = 1 << 10,
    ManageUsers = 1 << 11,
    ReadClubs = 1 << 12,
    SEND_INBOX_MESSAGE_WITHOUT_REWARDS = 1 << 13,
    SEND_INBOX_MESSAGE_WITH_REWARDS = 1 << 14,
    SendEmails = 1 << 15,
    UnityConnectionStats = 1 << 16,
    UserManagementControl = 1 << 17,
    ViewEvilUsers = 1 << 18,
    ViewSpends = 1 << 19,
    ViewStats = 1 << 20,
    ViewTokens = 1 << 21,
    ViewUnderConstruction = 1 << 22,
    Warehouse = 1 << 23,
    Whitelist = 1 << 24,
}
