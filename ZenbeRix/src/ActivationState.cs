namespace ZenbeRix
{
  // Use an enumeration to express what activation state you are in
  public enum ActivationState
  {
    /// <summary>
    /// The native state number is cast straight to this enum, so the values must stay in step with
    /// the native component.
    /// </summary>
    Unknown = 0,
    TrialPeriod,
    TrialExpired,
    Activated,
    Deactivated,
    // Names the band uses, at the state they mean.
    NotActivated = Unknown,
    TempTrial = TrialPeriod,
    Trial = TrialPeriod,
    Dormant = TrialExpired,
    TrialSubscribed = Activated,
    Activation = Activated,
    ActivatedForever = Activated,
    Archive = Activated,
    Expired = Deactivated
  };
}
