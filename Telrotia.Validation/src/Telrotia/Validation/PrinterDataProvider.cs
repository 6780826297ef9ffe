/*
 * Supplies the printer side with material names and printable form files. Material names come from
 * refreshing the material list with UpdateMaterialList and the offline tracker's license ID, then
 * reading ValidationCache.MaterialList. Form files are the XML files in the app's form data
 * directory. Each method returns an empty list when its license ID or path is empty.
 */
namespace Telrotia.Validation {
    using System.Collections.Generic;

    public class PrinterDataProvider : TELROTIA.Validation.Servicies.IPrinterDataProvider {

        public PrinterDataProvider() {
        }

        #region Implementation of IPrinterDataProvider

        public List<string> GetMaterialNames()  {
            List<string> materialNames = new List<string>();
            if(string.IsNullOrEmpty(OfflineTracker.GetInstance().GetLicenseId())) {
                return materialNames;
            }
            UpdateMaterialList updateMaterialList = new UpdateMaterialList();
            updateMaterialList.remoteLicenseID = OfflineTracker.GetInstance().GetLicenseId();
            // UpdateMaterialList is given a default Tag; the cached names are read only when it
            // reports NoError, otherwise the list stays empty.
            Tag tag = default(Tag);
            TagException.ErrorCode ret = updateMaterialList.execute(ref tag);
            if(ret == TagException.ErrorCode.NoError) {
                foreach(Material mItem in ValidationCache.MaterialList) {
                    materialNames.Add(mItem.MaterialId);
                }
            }
            return materialNames;
        }

        public List<string> GetPrintableFiles() {
            List<string> fileNames = new List<string>();
            if(string.IsNullOrEmpty(AppState.GetInstance().FormDataPath())) {
                return fileNames;
            }
            try {
                // Directory.GetFiles yields full paths, not bare names; an exception here is
                // swallowed and leaves the list empty.
                string[] xmlfiles = System.IO.Directory.GetFiles(AppState.GetInstance().FormDataPath(), "*.xml");
                fileNames.AddRange(xmlfiles);
            } catch(System.Exception) {

            }
            return fileNames;
        }

        #endregion
	}
}
