// Stand-in for System.DirectoryServices.ActiveDirectorySecurity and ActiveDirectoryAccessRule
// (an Active Directory object's security descriptor), which Mono does not implement: it rests on
// mscorlib's DirectoryObjectSecurity, and DirectoryEntry keeps it in the store as SDDL.
using System.Security.AccessControl;
using System.Security.Principal;

namespace System.DirectoryServices
{
    /// <summary>
    /// Only ExtendedRight is defined here, at the same value it has in .NET; the .NET enum also
    /// defines rights such as CreateChild, DeleteChild, ReadProperty and WriteProperty.
    /// </summary>
    [Flags]
    public enum ActiveDirectoryRights
    {
        ExtendedRight = 0x100
    }

    public class ActiveDirectoryAccessRule : ObjectAccessRule
    {
        public ActiveDirectoryAccessRule(IdentityReference identity, ActiveDirectoryRights adRights, AccessControlType type, Guid objectType)
            : this(identity, (int)adRights, type, objectType, false, InheritanceFlags.None, PropagationFlags.None, Guid.Empty)
        {
        }

        internal ActiveDirectoryAccessRule(IdentityReference identity, int accessMask, AccessControlType type, Guid objectType, bool isInherited, InheritanceFlags inheritanceFlags, PropagationFlags propagationFlags, Guid inheritedObjectType)
            : base(identity, accessMask, isInherited, inheritanceFlags, propagationFlags, objectType, inheritedObjectType, type)
        {
        }
    }

    public class ActiveDirectorySecurity : DirectoryObjectSecurity
    {
        public override Type AccessRightType
        {
            get { return typeof(ActiveDirectoryRights); }
        }

        public override Type AccessRuleType
        {
            get { return typeof(ActiveDirectoryAccessRule); }
        }

        public override Type AuditRuleType
        {
            get { return typeof(ObjectAuditRule); }
        }

        public void AddAccessRule(ActiveDirectoryAccessRule rule)
        {
            base.AddAccessRule(rule);
        }

        public void RemoveAccessRuleSpecific(ActiveDirectoryAccessRule rule)
        {
            base.RemoveAccessRuleSpecific(rule);
        }

        public override AccessRule AccessRuleFactory(IdentityReference identityReference, int accessMask, bool isInherited, InheritanceFlags inheritanceFlags, PropagationFlags propagationFlags, AccessControlType type)
        {
            return new ActiveDirectoryAccessRule(identityReference, accessMask, type, Guid.Empty, isInherited, inheritanceFlags, propagationFlags, Guid.Empty);
        }

        public override AccessRule AccessRuleFactory(IdentityReference identityReference, int accessMask, bool isInherited, InheritanceFlags inheritanceFlags, PropagationFlags propagationFlags, AccessControlType type, Guid objectType, Guid inheritedObjectType)
        {
            return new ActiveDirectoryAccessRule(identityReference, accessMask, type, objectType, isInherited, inheritanceFlags, propagationFlags, inheritedObjectType);
        }

        /// <summary>
        /// Audit rules are not kept: nothing of the library reads or writes them.
        /// </summary>
        public override AuditRule AuditRuleFactory(IdentityReference identityReference, int accessMask, bool isInherited, InheritanceFlags inheritanceFlags, PropagationFlags propagationFlags, AuditFlags flags)
        {
            // In .NET this factory builds an ActiveDirectoryAuditRule, and so does its overload
            // below; this stub throws NotSupportedException from both instead.
            throw new NotSupportedException();
        }

        public override AuditRule AuditRuleFactory(IdentityReference identityReference, int accessMask, bool isInherited, InheritanceFlags inheritanceFlags, PropagationFlags propagationFlags, AuditFlags flags, Guid objectType, Guid inheritedObjectType)
        {
            throw new NotSupportedException();
        }
    }
}
