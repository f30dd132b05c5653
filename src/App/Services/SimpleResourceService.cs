/*
 * Resource service that loads its resources as soon as it is constructed and always reports the
 * light theme.
 */
using Awesome.Worker;
using Plugin.Sdk.Wpf.Services;
using Splat;

namespace Plugin.App.Services
{
    /// <summary>
    /// Сервис загрузки ресурсов
    /// </summary>
    public class SimpleResourceService : ResourceService
    {
        public SimpleResourceService()
        {
            Load();
        }

        protected override bool IsDarkTheme => false;
    }
}
