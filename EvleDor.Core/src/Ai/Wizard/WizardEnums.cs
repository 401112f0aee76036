namespace EvleDor.Core.Ai.Wizard
{
    /// <summary>The wizard's screens.</summary>
    public enum WizardStage
    {
        Intro,
        Folders,
        LinkModel,
        ChooseEngine,
        Transparency,
        PasteKey,
        Checking,
        KeyFailed,
        PickModel,
        FitRunning,
        FitResult,
        SaveFailed,
        Connected,
        Settings,
        AzureDoor,
        AzureWorking,
        AzureAdmin,
        AzureEndpoint,
        AzureDeployment,
        AzureFailed
    }

    /// <summary>Why the wizard was opened.</summary>
    public enum WizardOpenReason
    {
        None,
        KeyRejected,
        ModelGone,
        Quota,
        Settings
    }

    /// <summary>The startup choice: open the wizard or go straight to the main view.</summary>
    public enum WizardStartDecision
    {
        Wizard,
        MainView
    }

    /// <summary>The outcome of checking a chosen project folder.</summary>
    public enum FolderCheck
    {
        Ok,
        NotFound,
        NoAccess,
        Empty,
        Incomplete,
        DriveRoot,
        TimedOut
    }

    /// <summary>How the Microsoft sign-in of the Azure door ended.</summary>
    public enum AzureSignInStatus
    {
        /// <summary>Signed in.</summary>
        Ok,
        NotAvailable,
        Cancelled,
        /// <summary>The tenant blocks the app (conditional access, consent).</summary>
        Blocked,
        Failed
    }

    /// <summary>How the Azure provisioning ended.</summary>
    public enum AzureProvisionStatus
    {
        Ok,
        NeedsAdmin,
        Failed
    }
}
