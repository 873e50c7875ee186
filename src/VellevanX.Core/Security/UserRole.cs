/*
 * Names five user roles; nothing here assigns or checks them.
 */
namespace VellevanX.Core.Security
{
    public class UserRole
    {
        public enum UserRoleTypes { OWNER, ADVISOR, EDITOR, PHOTOEDITOR, CONTRIBUTOR }
    }
}
