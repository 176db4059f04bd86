namespace Talrelor.Deployment
{
    /// <summary>
    /// What a wizard page hands back through OnReturn: the Finish or the Cancel button.
    /// </summary>
    public enum WizardResult
    {
        Finished,
        Canceled
    }
}
