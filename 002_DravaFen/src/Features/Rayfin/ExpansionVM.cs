using GalaSoft.MvvmLight;
using System.Threading.Tasks;

namespace DravaFen.Features.Rayfin
{
    /// <summary>
    /// Which board sits in the camera's expansion port; read once when video arrives.
    /// </summary>
    public class ExpansionVM : ObservableObject
    {
        private readonly RestHelper restHelper;
        private string expansionPortType;

        public ExpansionVM(RestHelper restHelper)
        {
            this.restHelper = restHelper;
        }

        public string ExpansionPortType
        {
            get => expansionPortType;
            private set => Set(ref expansionPortType, value);
        }

        public async Task GetExpansionPortType()
        {
            ExpansionPortType = await restHelper.RestGetAsync<string>("/expansion/porttype");
        }
    }
}
