namespace Telrotia.Validation {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.0.30319.33440")]
    public delegate void availableMaterialCompletedEventHandler(object sender, availableMaterialCompletedEventArgs e);
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.0.30319.33440")]
    public delegate void eventTypesCompletedEventHandler(object sender, eventTypesCompletedEventArgs e);

    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.0.30319.33440")]
    public delegate void isValidCompletedEventHandler(object sender, isValidCompletedEventArgs e);

    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.0.30319.33440")]
    public delegate void machineModelLookupCompletedEventHandler(object sender, machineModelLookupCompletedEventArgs e);

    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.0.30319.33440")]
    public delegate void notifyEventCompletedEventHandler(object sender, notifyEventCompletedEventArgs e);

    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.0.30319.33440")]
    public delegate void offlineToleranceCompletedEventHandler(object sender, offlineToleranceCompletedEventArgs e);

    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.0.30319.33440")]
    public delegate void printProcessPermissionCompletedEventHandler(object sender, printProcessPermissionCompletedEventArgs e);

    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.0.30319.33440")]
    public delegate void printProcessUpdateCompletedEventHandler(object sender, printProcessUpdateCompletedEventArgs e);

    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.0.30319.33440")]
    public delegate void squeezeCompletedEventHandler(object sender, squeezeCompletedEventArgs e);

}
