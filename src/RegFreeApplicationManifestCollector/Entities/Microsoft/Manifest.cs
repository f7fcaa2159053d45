namespace Microsoft.Manifest {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public class typelib {
        
        private string tlbidField;
        
        private string versionField;
        
        private string helpdirField;
        
        private ulong resourceidField;

        private bool resourceidFieldSpecified;
        
        private flags flagsField;

        private bool flagsFieldSpecified;
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string tlbid {
            get {
                return this.tlbidField;
            }
            set {
                this.tlbidField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string version {
            get {
                return this.versionField;
            }
            set {
                this.versionField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string helpdir {
            get {
                return this.helpdirField;
            }
            set {
                this.helpdirField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public ulong resourceid {
            get {
                return this.resourceidField;
            }
            set {
                this.resourceidField = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool resourceidSpecified {
            get {
                return this.resourceidFieldSpecified;
            }
            set {
                this.resourceidFieldSpecified = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public flags flags {
            get {
                return this.flagsField;
            }
            set {
                this.flagsField = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool flagsSpecified {
            get {
                return this.flagsFieldSpecified;
            }
            set {
                this.flagsFieldSpecified = value;
            }
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public class windowClass {
        
        private ulong versionedField;

        private bool versionedFieldSpecified;
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public ulong versioned {
            get {
                return this.versionedField;
            }
            set {
                this.versionedField = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool versionedSpecified {
            get {
                return this.versionedFieldSpecified;
            }
            set {
                this.versionedFieldSpecified = value;
            }
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public class clrClass {
        
        private object[] progidField;
        
        private string nameField;
        
        private string clsidField;
        
        private string progid1Field;
        
        private string tlbidField;
        
        private string runtimeVersionField;
        
        private string threadingModelField;
        
        [System.Xml.Serialization.XmlElementAttribute("progid")]
        public object[] progid {
            get {
                return this.progidField;
            }
            set {
                this.progidField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string name {
            get {
                return this.nameField;
            }
            set {
                this.nameField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string clsid {
            get {
                return this.clsidField;
            }
            set {
                this.clsidField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute("progid")]
        public string progid1 {
            get {
                return this.progid1Field;
            }
            set {
                this.progid1Field = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string tlbid {
            get {
                return this.tlbidField;
            }
            set {
                this.tlbidField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string runtimeVersion {
            get {
                return this.runtimeVersionField;
            }
            set {
                this.runtimeVersionField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string threadingModel {
            get {
                return this.threadingModelField;
            }
            set {
                this.threadingModelField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public class clrSurrogate {
        
        private string nameField;
        
        private string clsidField;
        
        private string runtimeVersionField;
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string name {
            get {
                return this.nameField;
            }
            set {
                this.nameField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string clsid {
            get {
                return this.clsidField;
            }
            set {
                this.clsidField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string runtimeVersion {
            get {
                return this.runtimeVersionField;
            }
            set {
                this.runtimeVersionField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public class dependency {
        
        private dependentAssembly dependentAssemblyField;
        
        private string optionalField;
        
        public dependentAssembly dependentAssembly {
            get {
                return this.dependentAssemblyField;
            }
            set {
                this.dependentAssemblyField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string optional {
            get {
                return this.optionalField;
            }
            set {
                this.optionalField = value;
            }
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public class dependentAssembly {
        
        private assemblyIdentity assemblyIdentityField;
        
        private bindingRedirect[] bindingRedirectField;
        
        private string optionalField;
        
        public assemblyIdentity assemblyIdentity {
            get {
                return this.assemblyIdentityField;
            }
            set {
                this.assemblyIdentityField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute("bindingRedirect")]
        public bindingRedirect[] bindingRedirect {
            get {
                return this.bindingRedirectField;
            }
            set {
                this.bindingRedirectField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string optional {
            get {
                return this.optionalField;
            }
            set {
                this.optionalField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public class bindingRedirect {
        
        private string oldVersionField;
        
        private string newVersionField;
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string oldVersion {
            get {
                return this.oldVersionField;
            }
            set {
                this.oldVersionField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string newVersion {
            get {
                return this.newVersionField;
            }
            set {
                this.newVersionField = value;
            }
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public class trustInfo {
        
        private security securityField;
        
        [System.Xml.Serialization.XmlElementAttribute("security", typeof(security), Namespace="urn:schemas-microsoft-com:asm.v2")]
        [System.Xml.Serialization.XmlElementAttribute("security", typeof(securityV3), Namespace="urn:schemas-microsoft-com:asm.v3")]
        public security security {
            get {
                return this.securityField;
            }
            set {
                this.securityField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public class trustInfoV3 : trustInfo {
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public class security {
        
        private applicationRequestMinimum applicationRequestMinimumField;
        
        private requestedPrivileges requestedPrivilegesField;
        
        [System.Xml.Serialization.XmlElementAttribute("applicationRequestMinimum")]
        public applicationRequestMinimum applicationRequestMinimum {
            get {
                return this.applicationRequestMinimumField;
            }
            set {
                this.applicationRequestMinimumField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute("requestedPrivileges", Namespace="urn:schemas-microsoft-com:asm.v3")]
        public requestedPrivileges requestedPrivileges {
            get {
                return this.requestedPrivilegesField;
            }
            set {
                this.requestedPrivilegesField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public class securityV3 : security {
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public class applicationRequestMinimum {
        
        private PermissionSet permissionSetField;

        private defaultAssemblyRequest defaultAssemblyRequestField;

        private assemblyRequest assemblyRequestField;

        public PermissionSet PermissionSet {
            get {
                return this.permissionSetField;
            }
            set {
                this.permissionSetField = value;
            }
        }
        
        public defaultAssemblyRequest defaultAssemblyRequest {
            get {
                return this.defaultAssemblyRequestField;
            }
            set {
                this.defaultAssemblyRequestField = value;
            }
        }
        
        public assemblyRequest assemblyRequest {
            get {
                return this.assemblyRequestField;
            }
            set {
                this.assemblyRequestField = value;
            }
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public class PermissionSet {
        
        private PermissionSetIPermission iPermissionField;
        
        private string idField;
        
        private string versionField;
        
        public PermissionSetIPermission IPermission {
            get {
                return this.iPermissionField;
            }
            set {
                this.iPermissionField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string ID {
            get {
                return this.idField;
            }
            set {
                this.idField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string version {
            get {
                return this.versionField;
            }
            set {
                this.versionField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class PermissionSetIPermission {
        
        private string classField;
        
        private string versionField;
        
        private string unrestrictedField;
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string @class {
            get {
                return this.classField;
            }
            set {
                this.classField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string version {
            get {
                return this.versionField;
            }
            set {
                this.versionField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string Unrestricted {
            get {
                return this.unrestrictedField;
            }
            set {
                this.unrestrictedField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public class defaultAssemblyRequest {
        
        private string permissionSetReferenceField;
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string permissionSetReference {
            get {
                return this.permissionSetReferenceField;
            }
            set {
                this.permissionSetReferenceField = value;
            }
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public class assemblyRequest {
        
        private string nameField;
        
        private string permissionSetReferenceField;
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string name {
            get {
                return this.nameField;
            }
            set {
                this.nameField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string permissionSetReference {
            get {
                return this.permissionSetReferenceField;
            }
            set {
                this.permissionSetReferenceField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public class requestedPrivileges {
        
        private requestedExecutionLevel requestedExecutionLevelField;
        
        public requestedExecutionLevel requestedExecutionLevel {
            get {
                return this.requestedExecutionLevelField;
            }
            set {
                this.requestedExecutionLevelField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public class requestedExecutionLevel {
        
        private string levelField;
        
        private bool uiAccessField;

        private bool uiAccessFieldSpecified;
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string level {
            get {
                return this.levelField;
            }
            set {
                this.levelField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public bool uiAccess {
            get {
                return this.uiAccessField;
            }
            set {
                this.uiAccessField = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool uiAccessSpecified {
            get {
                return this.uiAccessFieldSpecified;
            }
            set {
                this.uiAccessFieldSpecified = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    [System.Xml.Serialization.XmlRootAttribute(Namespace="urn:schemas-microsoft-com:asm.v1", IsNullable=false)]
    public class assembly {
        
        private assemblyIdentity[] assemblyIdentityField;
        
        private @file[] fileField;
        
        private comInterfaceExternalProxyStub[] comInterfaceExternalProxyStubField;
        
        private dependency[] dependencyField;
        
        private clrClass[] clrClassField;
        
        private clrSurrogate[] clrSurrogateField;
        
        private trustInfo[] trustInfoField;
        
        private manifestversion manifestVersionField;
        
        [System.Xml.Serialization.XmlElementAttribute("assemblyIdentity")]
        public assemblyIdentity[] assemblyIdentity {
            get {
                return this.assemblyIdentityField;
            }
            set {
                this.assemblyIdentityField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute("file")]
        public @file[] file {
            get {
                return this.fileField;
            }
            set {
                this.fileField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute("comInterfaceExternalProxyStub")]
        public comInterfaceExternalProxyStub[] comInterfaceExternalProxyStub {
            get {
                return this.comInterfaceExternalProxyStubField;
            }
            set {
                this.comInterfaceExternalProxyStubField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute("dependency")]
        public dependency[] dependency {
            get {
                return this.dependencyField;
            }
            set {
                this.dependencyField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute("clrClass")]
        public clrClass[] clrClass {
            get {
                return this.clrClassField;
            }
            set {
                this.clrClassField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute("clrSurrogate")]
        public clrSurrogate[] clrSurrogate {
            get {
                return this.clrSurrogateField;
            }
            set {
                this.clrSurrogateField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute("trustInfo", typeof(trustInfo), Namespace="urn:schemas-microsoft-com:asm.v2")]
        [System.Xml.Serialization.XmlElementAttribute("trustInfo", typeof(trustInfoV3), Namespace="urn:schemas-microsoft-com:asm.v3")]
        public trustInfo[] trustInfo {
            get {
                return this.trustInfoField;
            }
            set {
                this.trustInfoField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public manifestversion manifestVersion {
            get {
                return this.manifestVersionField;
            }
            set {
                this.manifestVersionField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public class assemblyIdentity {
        
        private string nameField;
        
        private string versionField;
        
        private string typeField;
        
        private string processorArchitectureField;
        
        private string publicKeyTokenField;
        
        private string languageField;
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string name {
            get {
                return this.nameField;
            }
            set {
                this.nameField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string version {
            get {
                return this.versionField;
            }
            set {
                this.versionField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string type {
            get {
                return this.typeField;
            }
            set {
                this.typeField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string processorArchitecture {
            get {
                return this.processorArchitectureField;
            }
            set {
                this.processorArchitectureField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string publicKeyToken {
            get {
                return this.publicKeyTokenField;
            }
            set {
                this.publicKeyTokenField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string language {
            get {
                return this.languageField;
            }
            set {
                this.languageField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public class @file {
        
        private comClass[] comClassField;
        
        private typelib[] typelibField;
        
        private comInterfaceProxyStub[] comInterfaceProxyStubField;
        
        private windowClass[] windowClassField;
        
        private string nameField;
        
        private hashalg hashalgField;
        
        private bool hashalgFieldSpecified;
        
        [System.Xml.Serialization.XmlElementAttribute("comClass")]
        public comClass[] comClass {
            get {
                return this.comClassField;
            }
            set {
                this.comClassField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute("typelib")]
        public typelib[] typelib {
            get {
                return this.typelibField;
            }
            set {
                this.typelibField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute("comInterfaceProxyStub")]
        public comInterfaceProxyStub[] comInterfaceProxyStub {
            get {
                return this.comInterfaceProxyStubField;
            }
            set {
                this.comInterfaceProxyStubField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute("windowClass")]
        public windowClass[] windowClass {
            get {
                return this.windowClassField;
            }
            set {
                this.windowClassField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string name {
            get {
                return this.nameField;
            }
            set {
                this.nameField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public hashalg hashalg {
            get {
                return this.hashalgField;
            }
            set {
                this.hashalgField = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool hashalgSpecified {
            get {
                return this.hashalgFieldSpecified;
            }
            set {
                this.hashalgFieldSpecified = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public class comClass {
        
        private object[] versiondependendprogidsField;
        
        private string clsidField;
        
        private string threadingModelField;
        
        private string progidField;
        
        private string tlbidField;
        
        private string descriptionField;
        
        private string miscStatusField;
        
        private string miscStatusIconField;
        
        private string miscStatusContentField;
        
        private string miscStatusDocprintField;
        
        private string miscStatusThumbnailField;
        
        [System.Xml.Serialization.XmlElementAttribute("progid")]
        public object[] versiondependendprogids {
            get {
                return this.versiondependendprogidsField;
            }
            set {
                this.versiondependendprogidsField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string clsid {
            get {
                return this.clsidField;
            }
            set {
                this.clsidField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string threadingModel {
            get {
                return this.threadingModelField;
            }
            set {
                this.threadingModelField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string progid {
            get {
                return this.progidField;
            }
            set {
                this.progidField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string tlbid {
            get {
                return this.tlbidField;
            }
            set {
                this.tlbidField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string description {
            get {
                return this.descriptionField;
            }
            set {
                this.descriptionField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string miscStatus {
            get {
                return this.miscStatusField;
            }
            set {
                this.miscStatusField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string miscStatusIcon {
            get {
                return this.miscStatusIconField;
            }
            set {
                this.miscStatusIconField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string miscStatusContent {
            get {
                return this.miscStatusContentField;
            }
            set {
                this.miscStatusContentField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string miscStatusDocprint {
            get {
                return this.miscStatusDocprintField;
            }
            set {
                this.miscStatusDocprintField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string miscStatusThumbnail {
            get {
                return this.miscStatusThumbnailField;
            }
            set {
                this.miscStatusThumbnailField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public class comInterfaceProxyStub {
        
        private string iidField;
        
        private string nameField;
        
        private string tlbidField;
        
        private string proxyStubClsid32Field;
        
        private string numMethodsField;
        
        private string baseInterfaceField;
        
        private string threadingModelField;
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string iid {
            get {
                return this.iidField;
            }
            set {
                this.iidField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string name {
            get {
                return this.nameField;
            }
            set {
                this.nameField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string tlbid {
            get {
                return this.tlbidField;
            }
            set {
                this.tlbidField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string proxyStubClsid32 {
            get {
                return this.proxyStubClsid32Field;
            }
            set {
                this.proxyStubClsid32Field = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string numMethods {
            get {
                return this.numMethodsField;
            }
            set {
                this.numMethodsField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string baseInterface {
            get {
                return this.baseInterfaceField;
            }
            set {
                this.baseInterfaceField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string threadingModel {
            get {
                return this.threadingModelField;
            }
            set {
                this.threadingModelField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public class comInterfaceExternalProxyStub : comInterfaceProxyStub {
    }
}
