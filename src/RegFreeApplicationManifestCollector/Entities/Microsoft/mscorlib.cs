namespace Microsoft.Manifest {
    using System.Xml.Serialization;

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [System.SerializableAttribute()]
    public enum flags {
        
        /// <remarks/>
        CONTROL,
        
        /// <remarks/>
        HIDDEN,
        
        /// <remarks/>
        RESTRICTED,
        
        /// <remarks/>
        HASDISKIMAGE,
    }
}
