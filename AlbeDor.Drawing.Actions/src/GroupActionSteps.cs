namespace AlbeDor.Drawing.Actions
{
    /// <summary>
    /// Index of a method in GroupAction.CreateMethods.
    /// </summary>
    public enum GroupActionName
    {
        Create = 0,
        Edit = 1,
        Ungroup = 2,
    }

    /// <summary>
    /// Index of a step of the "Create" method.
    /// </summary>
    public enum GroupCreateSteps
    {
        Step0 = 0,
        Step1 = 1,
        Step2 = 2,
    }

    /// <summary>
    /// Index of a step of the "Edit" method.
    /// </summary>
    public enum GroupEditSteps
    {
        Step0 = 0,
        Step1 = 1,
        Step2 = 2,
        Step3 = 3,
        Step4 = 4,
        Step5 = 5,
    }

    /// <summary>
    /// Index of a step of the "Ungroup" method.
    /// </summary>
    public enum UngroupSteps
    {
        Step0 = 0,
        Step1 = 1,
    }
}
