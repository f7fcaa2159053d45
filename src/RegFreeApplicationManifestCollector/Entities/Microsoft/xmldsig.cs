namespace Microsoft.Manifest {
    using System.Xml.Serialization;
        
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [System.SerializableAttribute()]
    public enum hashalg {
        
        /// <remarks/>
        SHA1,
        
        /// <remarks/>
        SHA,
        
        /// <remarks/>
        MD5,
        
        /// <remarks/>
        MD4,
        
        /// <remarks/>
        MD2,
    }
}
