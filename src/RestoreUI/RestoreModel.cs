/*
 * Holds the restore-set proxy passed in at construction, plus a cascading flag that starts false.
 */
using RestoreUI.Interfaces;

namespace RestoreUI
{
    public class RestoreModel
    {
        public bool IsCascading { get; set; }

        public IRestoreSetProxy RestoreSetProxy { get; set; }

        public RestoreModel(IRestoreSetProxy RestoreSetProxy)
        {
            IsCascading = false;
            this.RestoreSetProxy = RestoreSetProxy;
        }
    }
}
