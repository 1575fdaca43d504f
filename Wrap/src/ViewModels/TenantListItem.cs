/*
 * Builds a tenant list row whose title is the display name, else the subdomain, else the tenant
 * ID, with the tenant ID as subtitle.
 */
namespace Wrap.ViewModels
{
    public class TenantListItem
    {
        public TenantListItem(Services.TenantProfile profile)
        {
            Profile = profile;
            Title = !string.IsNullOrEmpty(profile.DisplayName) ? profile.DisplayName
                  : !string.IsNullOrEmpty(profile.Subdomain) ? profile.Subdomain
                  : profile.TenantId;
            Subtitle = profile.TenantId;
        }

        public Services.TenantProfile Profile { get; }
        public string Title { get; }
        public string Subtitle { get; }
    }
}
