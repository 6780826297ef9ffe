using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;

namespace TELROTIA.Validation.Servicies
{
    public class PrintQueueManager
    {
        public static List<string> acceptedExtensions = new List<string> { ".telrotiaPrintRequest", ".printRequest" };

        public static Dictionary<string, CreatePrintRequestFileParser> parserCreators = new Dictionary<string, CreatePrintRequestFileParser>() {
            { ".telrotiaPrintRequest", () => new TelrotiaPrintRequestFileParser() },
            { ".printRequest", () => new ExocadPrintRequestFileParser() }
        };

        private string monitorPath;
        private bool _deleteOnEndDefualt;

        List<FileSystemWatcher> watchers = new List<FileSystemWatcher>();

        // Una petición a la vez: el Id incremental y la lista de peticiones
        SemaphoreSlim queueLock = new SemaphoreSlim(1, 1);

        public bool DeleteOnEndDefault
        {
            get { return _deleteOnEndDefualt; }
            set { _deleteOnEndDefualt = value; }
        }

        // Peticiones de impresion gestionadas
        private List<PrintFileStatus> requests = new List<PrintFileStatus>();

        public PrintQueueManager()
        {
        }

        public string MonitorPath
        {
            get { return monitorPath; }
            set
            {
                monitorPath = value;

                // Crea el directorio principal 
                if (!Directory.Exists(value))
                {
                    try
                    {
                        Directory.CreateDirectory(value);
                    }
                    catch (Exception) { }
                }

                // Desconecta los monitores de ficheros
                foreach (FileSystemWatcher watcher in watchers)
                {
                    watcher.Created -= OnFileAdded;
                    watcher.Dispose();
                }
                watchers.Clear();

                try
                {
                    // Conecta el monitor de ficheros de petición si el 
                    // monitorPath es valido
                    if (!String.IsNullOrEmpty(value))
                    {
                        foreach (string ext in acceptedExtensions)
                        {
                            FileSystemWatcher watcher = new FileSystemWatcher();
                            watcher.Path = monitorPath;
                            watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.LastAccess;
                            watcher.Filter = "*" + ext;
                            watcher.Created += OnFileAdded;
                            watcher.EnableRaisingEvents = true;
                            watchers.Add(watcher);
                        }

                        // Procesa todos los ficheros que pueda haber en la carpeta
                        EmptyDirectory();
                    }
                }
                catch (Exception) { }
            }
        }

        public bool IsEnabled
        {
            get { return !String.IsNullOrEmpty(MonitorPath); }
        }

        private bool IsFileLocked(FileInfo file)
        {
            FileStream stream = null;

            try
            {
                stream = file.Open(FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException)
            {
                 return true;
            }
            finally
            {
                if (stream != null)
                    stream.Close();
            }
            return false;
        }

        // Parsea el fichero de peticion generando una peticion por cada linea encontrada en el fichero
        // y la mueve al directório de trabajo
        public async Task ManageFile(string filePath, bool restoring)
        {
            try
            {
                await queueLock.WaitAsync();

                // Esperamos hasta que el fichero se haya terminado de copiar en cuyo caso            
                // tendra el monitor abierto en exclusiva
                int i = 0;
                for (; IsFileLocked(new FileInfo(filePath)) && i < 100; i++)
                {
                    System.Threading.Thread.Sleep(100);
                }

                // Si ha estado esperando mas de 10 segundos a que se libere el fichero
                // damos por perdida operación
                if (i >= 100) return;

                // Si estamos en una operación de recuperación comprobamos que no exista alguna petición con ese identidificador
                // para no duplicar trabajos
                int assignedId = -1;
                if (restoring)
                {
                    string[] parts = Path.GetFileNameWithoutExtension(filePath).Split('_');
                    if (parts.Length > 0)
                    {
                        try
                        {
                            assignedId = Convert.ToInt32(parts[0]);
                            if (assignedId < 0) return;
                            if (requests.Where(x => x.Id == assignedId).Count() > 0) return;
                        }
                        catch (Exception)
                        {
                            return;
                        }

                    }
                    else return;
                }

                PrintRequestFileParser parser = PrintRequestFileParser.CreateParser(filePath);
                if (parser != null)
                {
                    List<PrintFileStatus> list = parser.Parse(filePath);
                    bool queued = false;

                    foreach (PrintFileStatus req in list)
                    {
                        // Si estamos recuperando los ficheros pendientes re-asignamos el Id en caso de modificación para respetar el original
                        if (restoring)
                        {
                            string idxStr = String.Format("{0}{1}_", Path.DirectorySeparatorChar, assignedId);
                            req.FilePath = req.FilePath.Replace(idxStr, Path.DirectorySeparatorChar.ToString());

                            // Cada fichero de petición en "active" recupera solo la petición de su propio fichero
                            if (Path.GetFileNameWithoutExtension(filePath) != assignedId + "_" + Path.GetFileNameWithoutExtension(req.FilePath)) continue;
                        }

                        // El fichero que llega es localmente -- por ahora
                        req.Location = FileLocation.Local;

                        req.Status = ProcessStatus.Queued;

                        req.Id = assignedId;

                        queued |= await manageNewRequest(filePath, req, restoring, true);
                    }

                    // Con todas las peticiones del fichero en cola, borra el fichero de petición
                    if (queued && !restoring) File.Delete(filePath);
                }
            }
            catch (Exception) 
            {
            }
            finally
            {
                queueLock.Release();
            }
        }

        public async Task<PrintFileStatus> AddRemoteFile(PrintFileRequest req)
        {
            try
            {
                await queueLock.WaitAsync();

                PrintFileStatus item = new TelrotiaPrintFileStatus(req);

                // El fichero que llega es localmente -- por ahora
                item.Location = FileLocation.Local;

                item.Status = ProcessStatus.Queued;

                if (!await manageNewRequest("", item, false, false)) return null;

                // Guarda la información de la print request en un fichero para poder
                // sobrevivir caidas del programa
                string requestFile;
                createRequestFile(item, out requestFile);

                return item;
            }
            catch (Exception)
            {
                return null;
            }
            finally
            {
                queueLock.Release();
            }
        }

        protected async Task<bool> manageNewRequest(string requestFile, PrintFileStatus req, bool restoring, bool copyRequestFile)
        {
            string origNameWithExt = Path.GetFileName(req.FilePath);

            // El fichero que será realmente impreso, en el caso de cambiar la nomenclatura
            string localFile = req.FilePath;

            // Si el Id es negativo se genera un incremental
            if (req.Id < 0) req.Id = LastId + 1;

            try
            {
                // Crea el directorio de ficheros activos
                if (!Directory.Exists(ActiveDirectory))
                {
                    Directory.CreateDirectory(ActiveDirectory);
                }

                string baseName = Path.GetFileNameWithoutExtension(req.FilePath);
                string ext = Path.GetExtension(req.FilePath);

                // IdOrden_NombreOriginal
                localFile = String.Format("{0}{4}{1}_{2}{3}", ActiveDirectory, req.Id, baseName, ext, Path.DirectorySeparatorChar);

                if (!restoring)
                {
                    string localReqFile = String.Format("{0}{4}{1}_{2}{3}", ActiveDirectory, req.Id, baseName, req.ReqExtension, Path.DirectorySeparatorChar);

                    await Task.Run(() => File.Copy(req.FilePath, localFile, true));

                    if (copyRequestFile)
                    {
                        await Task.Run(() => File.Copy(requestFile, localReqFile, true));
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }

            req.FilePath = localFile;
            req.OriginalFileName = origNameWithExt;

            requests.Add(req);

            return true;
        }

        void createRequestFile(PrintFileStatus req, out string requestFile)
        {
            XmlDocument doc = new XmlDocument();
            XmlDeclaration xmldecl;
            xmldecl = doc.CreateXmlDeclaration("1.0", "UTF-8", null);
            XmlElement root = doc.DocumentElement;
            doc.InsertBefore(xmldecl, root);

            XmlElement node = doc.CreateElement(string.Empty, "PrintRequest", string.Empty);
            doc.AppendChild(node);

            XmlElement elem = doc.CreateElement(string.Empty, "FilePath", string.Empty);
            elem.SetAttribute("value", req.FilePath);
            node.AppendChild(elem);

            elem = doc.CreateElement(string.Empty, "Material", string.Empty);
            elem.SetAttribute("value", req.Material);
            node.AppendChild(elem);

            elem = doc.CreateElement(string.Empty, "DeleteOnEnd", string.Empty);
            elem.SetAttribute("value", "false");
            node.AppendChild(elem);

            string nameWithoutExt = Path.GetFileNameWithoutExtension(req.FilePath);

            requestFile = String.Format("{0}{3}{1}{2}", ActiveDirectory, nameWithoutExt, ".telrotiaPrintRequest", Path.DirectorySeparatorChar);

            doc.Save(requestFile);
        }

        private async void OnFileAdded(object sender, FileSystemEventArgs e)
        {
            await ManageFile(e.FullPath, false);
        }

        private async void EmptyDirectory()
        {
            foreach (string ext in acceptedExtensions)
            {
                // Procesa en primer lugar los ficheros del directorio de trabajo
                if (Directory.Exists(ActiveDirectory))
                {
                    string[] files = Directory.GetFiles(ActiveDirectory, "*" + ext);
                    foreach (string file in files)
                    {
                        await ManageFile(file, true);
                    }
                }

                // Procesa los ficheros que están en cola de impresión
                if (Directory.Exists(MonitorPath))
                {
                    string[] files = Directory.GetFiles(MonitorPath, "*" + ext);
                    foreach (string file in files)
                    {
                        await ManageFile(file, false);
                    }
                }
            }
        }

        public int LastId
        {
            get
            {
                int lastId = 0;
                if (requests.Count > 0)
                {
                    lastId = requests.Select(x => x.Id).Max();
                }

                return lastId;
            }
        }

        public string ActiveDirectory
        {
            get {
                return String.Format("{0}{1}active", monitorPath, Path.DirectorySeparatorChar);
            }
        }

        public PrintFileStatus GetResponse(int id)
        {
            return (from x in requests
                    where x.Id == id
                    select x).FirstOrDefault();
        }

        public PrintFileStatus GetResponseByIndex(int idx)
        {
            try
            {
                return requests[idx];
            }
            catch (Exception)
            {
                return null;
            }
        }

        public List<PrintFileStatus> GetAllResponses()
        {
            return requests;
        }

        // Todos los pedidos que están en estado running los pasa a estado done
        // porque en el momento de arrancar uno nuevo significa que el anterior ha terminado
        // <<<< SOLO PARA PROCESOS SIN XML DE FINALIZACION >>>>>
        public void EndLastJob()
        {
            foreach(PrintFileStatus req in GetAllResponses().Where(x => x.Status == ProcessStatus.Running))
            {
                DeletePrintFile(req.Id);
            }

            requests.Where(x => x.Status == ProcessStatus.Running).ToList().ForEach(x => x.Status = ProcessStatus.Done);
        }


        public int RemoveFromQueue(int id)
        {
            requests.RemoveAll(x => x.Id == id);
            return 0;
        }

        public int DeletePrintFile(int id)
        {
            int result = 0;

            try
            {
                PrintFileStatus status = requests.Where(x => x.Id == id).FirstOrDefault();

                // Si encuentra id borra del diccionario
                if (status != null)
                {
                    // Borra todos los ficheros que haya en el directorio "active" con ese "Id"
                    if (!Directory.Exists(ActiveDirectory)) return result;
                    
                    string pattern = String.Format("{0}_*.*", id);
                    string[] files = Directory.GetFiles(ActiveDirectory, pattern);

                    foreach (var file in files)
                    {
                        try
                        {
                            File.Delete(file);
                        }
                        catch (Exception) {}
                    }

                    if (status.DeleteOnEnd || DeleteOnEndDefault)
                    {
                        // Tambien borra el original
                        if (Directory.Exists(MonitorPath))
                        {
                            string origFile = Path.Combine(MonitorPath, status.OriginalFileName);

                            try
                            {
                                File.Delete(origFile);
                            }
                            catch (Exception) { }
                        }
                    }
                }
            }
            catch (Exception)
            {
                return -1;
            }

            return result;
        }

        public void PrintStarted(int id)
        {
            // Acaba con cualquier trabajo que estuviera en curso
            EndLastJob();

            PrintFileStatus req = GetAllResponses().Where(x => x.Id == id).FirstOrDefault();
            if (req != null)
            {
                req.Status = ProcessStatus.Running;
            }
        }

        public void PrintEnded(int id)
        {
            // Acaba con cualquier trabajo que estuviera en curso
            EndLastJob();

            PrintFileStatus req = GetAllResponses().Where(x => x.Id == id).FirstOrDefault();
            if (req != null)
                req.Status = ProcessStatus.Done;
        }

        // Crea una cadena con las peticiones agrupadas
        // ternas de filepath, material y estado separadas por ";"
        // y cada terna separada por "|"
        internal String GetQueueString()
        {
            String res = "";

            for (int idx = 0; idx < requests.Count; idx++)
            {
                PrintFileStatus req = requests[idx];

                res += String.Format("{0};{1};{2}", req.FilePath, req.Material, (int)req.Status);

                if (idx < requests.Count - 1) res += "|";
            }

            return res;
        }
    }
}
