namespace TimeTraveler {

    [System.Runtime.Serialization.DataContractAttribute(Name="ActivationState", Namespace="http://schemas.datacontract.org/2004/07/TimeTraveler")]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "3.0.0.0")]
    public enum ActivationState : int {
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Unknown = 0,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        TrialPeriod = 1,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        TrialExpired = 2,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Activated = 3,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Deactivated = 4,
    }
}
