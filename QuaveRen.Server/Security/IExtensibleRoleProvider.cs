namespace QuaveRen.Server.Security
{
    /// <summary>
    /// Интерфейс, описывающий поведение провайдера, который может мануально устанавливать разрешения для ролей
    /// </summary>
    public interface IExtensibleRoleProvider
    {
        ///<summary>
        /// Проверяет, есть ли у указанной роли необходимые права для доступа к ресурсу
        /// </summary>
        ///<param name="rolename">Название роли</param>
        ///<param name="resource">Ресурс для проверки</param>
        ///<param name="permissions">Разрешения для проверки</param>
        ///<returns>Есть ли необходимые права у роли для данного ресурса</returns>
        bool ValidatePermission(string rolename, string resource, Permissions permissions);

        /// <summary>
        /// Gets the specified permissions for pairs of roles and security resources.
        /// </summary>
        /// <param name="rolenames">Roles.</param>
        /// <param name="resources">Resources.</param>
        /// <returns>Collection of role-resource pair and permissions.</returns>
        System.Collections.Generic.ICollection<System.Collections.Generic.KeyValuePair<string, Permissions>> GetPermissions(string[] rolenames, string[] resources);

        /// <summary>
        /// Gets the specified permissions for pairs of roles and security resources.
        /// </summary>
        /// <param name="rolenames">Roles.</param>
        /// <param name="resources">Resources.</param>
        /// <param name="defaultValues">Default permissions.</param>
        /// <returns>Collection of role-resource pair and permissions.</returns>
        System.Collections.Generic.ICollection<System.Collections.Generic.KeyValuePair<string, Permissions>> GetPermissions(
            string[] rolenames,
            string[] resources,
            System.Collections.Generic.IDictionary<string, Permissions> defaultValues);

        /// <summary>
        /// Получает разрешения для указанной роли для указанного ресурса
        /// </summary>
        /// <param name="rolename">Роль</param>
        /// <param name="resource">Ресурс</param>
        /// <returns>Разрешения для роли</returns>
        Permissions GetPermission(string rolename, string resource);

        /// <summary>
        /// Получает разрешения для указанной роли для указанного ресурса
        /// </summary>
        /// <param name="rolename">Роль</param>
        /// <param name="resource">Ресурс</param>
        /// <param name="defaultValue">Разрешения по умолчанию для права</param>
        /// <returns>Разрешения для роли</returns>
        /// <remarks>В случае отсутствия выставленного разрешения для указанной сочетания роль-ресурс, 
        /// будет выставлено указанное значение по умолчанию и оно будет возращено</remarks>
        Permissions GetPermission(string rolename, string resource, Permissions defaultValue);

        /// <summary>
        /// Выставляет разрешение для указанной роли для указанного ресурса
        /// </summary>
        /// <param name="rolename">Роль</param>
        /// <param name="resource">Ресурс</param>
        /// <param name="permissions">Разрешения для роли</param>
        void SetPermission(string rolename, string resource, Permissions permissions);

        /// <summary>
        /// Выставляет разрешение для указанной роли для указанного ресурса
        /// </summary>
        /// <param name="rolename">Роль</param>
        /// <param name="resource">Ресурс</param>
        /// <param name="permissions">Разрешения для роли</param>
        /// <param name="defaultValue">Разрешения по умолчанию для права</param>
        void SetPermission(string rolename, string resource, Permissions permissions, Permissions defaultValue);

        /// <summary>
        /// Removes all permissions settings assigned to role.
        /// </summary>
        /// <param name="rolename">Role.</param>
        void ClearPermissionForRole(string rolename);

        /// <summary>
        /// Removes all permissions settings related to security resource.
        /// </summary>
        /// <param name="resource">Security resource name.</param>
        void ClearPermissionForResource(string resource);
    }
}
