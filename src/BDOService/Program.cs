/*
 * Polls a folder on a timer and turns each request file into calls to BdoApiClient, writing the
 * outcome next to the input. On each tick BdoTimer takes the .txt and .json files listed by
 * FolderMonitor and passes them to one FileProcessor created for that tick. Text files use a fixed
 * line layout that readFile classifies and getKpoRequest maps, and they end as .ok or .err. JSON
 * files are deserialized into a KeoJsonInput whose sections run in a fixed order, and they end as
 * .jsonresp or .jsonerror. Handled inputs are renamed to .readed, which drops them from later
 * listings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BDOLib.OutputTypes;

using Newtonsoft.Json;

using BDOLib;
using BDOLib.Lib;
using BDOLib.InputTypes;

namespace BDOService
{
    

    /// <summary>
    /// All state is static, so one polling loop exists at a time, and createTimer must run before
    /// stopTimer.
    /// </summary>
    public class BdoTimer
    {
        private static System.Timers.Timer timer;
        /// <summary>
        /// Built in createTimer before the timer starts, because TimerExecute lists files through
        /// it on every tick.
        /// </summary>
        private static FolderMonitor folderMonitor = null;

        /// <summary>
        /// interval is in seconds and is multiplied by 1000 because System.Timers.Timer counts
        /// milliseconds; for example, 30 gives a tick every 30000 ms.
        /// </summary>
        public static void createTimer(int interval) {

            try
            {
                folderMonitor = new FolderMonitor();


                // A zero or negative interval makes the Timer constructor throw; the catch below
                // only logs the message, and no polling starts.
                timer = new System.Timers.Timer(interval*1000);
                timer.Elapsed += TimerExecute;
                // AutoReset keeps the timer repeating; TimerExecute pauses it and restarts it
                // itself around each pass.
                timer.AutoReset = true;
                timer.Enabled = true;
              
            }
            catch (Exception ex)
            {
                Logger.Log("[createTimer]" + ex.Message);
            }
        }

        /// <summary>
        /// Stops and disposes the timer made by createTimer; polling resumes only through a new
        /// createTimer call.
        /// </summary>
        public static void stopTimer()
        {
            timer.Stop();
            timer.Dispose();
        }

        /// <summary>
        /// Runs on a thread-pool thread for each tick. Stopping first keeps further ticks from
        /// arriving while one pass takes longer than the interval.
        /// </summary>
        private static void TimerExecute(object source, System.Timers.ElapsedEventArgs e)
        {
            timer.Stop();
            string[] files = folderMonitor.getFiles();
            // One FileProcessor serves the whole pass, and its fileLines field is overwritten by
            // each text file it reads.
            FileProcessor fp = new FileProcessor();
            foreach (string file in files)
            {
                // Each file has its own try, so a failing file is logged and the loop moves on to
                // the next one.
                try
                {
                    // The extension check ignores case, as the folder listing does, so a file
                    // ending in ".TXT" is handled too.
                    if (Path.GetExtension(file).Equals(".txt", StringComparison.OrdinalIgnoreCase))
                    {
                        fp.processFile(file);
                    }
                    else if (Path.GetExtension(file).Equals(".json", StringComparison.OrdinalIgnoreCase))
                    {
                        fp.processFileJson(file);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Log("[TimerExecute] " + ex.Message);
                }
            }
            // Restarting here counts the next interval from the end of the pass, not from its
            // start.
            timer.Start();
        }

    }


    /// <summary>
    /// Handles one input file per call: processFile takes the line-based text format and
    /// processFileJson takes JSON requests. readFile fills fileLines and getKpoRequest reads from
    /// that field, so for a text file the two must run in that order.
    /// </summary>
    class FileProcessor
    {
        /// <summary>
        /// Lines of the text file most recently read by readFile; getKpoRequest reads them by
        /// position.
        /// </summary>
        private string[] fileLines;


        /// <summary>
        /// Classifies a file by its line count and one marker line, using an exact, case-sensitive
        /// match. A file of 16 or 17 lines is a new request. A file of more than 17 lines whose
        /// index 17 is KPOUPDATE or KPODELETE is an update or a delete. Anything else is unknown,
        /// for example 15 lines, or 18 lines with another marker.
        /// </summary>
        private BdoFileType readFile(string filePath) {
            // Code page 1250 is used here, and the same encoding is used to read JSON input and to
            // write the response files.
            fileLines = File.ReadAllLines(filePath, System.Text.Encoding.GetEncoding(1250));
            if (fileLines.Length >= 16 && fileLines.Length<=17) return BdoFileType.newKpo;
           
            if (fileLines.Length > 17 && fileLines[17].Equals("KPOUPDATE")) return BdoFileType.updateKpo;
            if (fileLines.Length > 17 && fileLines[17].Equals("KPODELETE")) return BdoFileType.deleteKpo;

            return BdoFileType.unknown;
        }

       
        /// <summary>
        /// NumberStyles.Any also accepts group separators, currency symbols and surrounding spaces.
        /// Because the current culture is tried first, "1,5" gives 1.5 on a machine whose culture
        /// uses a comma for decimals, but 15 when en-US is the current culture. When all three
        /// parses fail, as for empty or non-numeric text, defaultValue is returned.
        /// </summary>
        private Double GetDouble(string value, double defaultValue)
        {
            Double result;


            // Try parsing in the current culture
            if (!Double.TryParse(value, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.CurrentCulture, out result) &&
                // Then try in US english and finally in invariant (for numbers with . decimal separator)
                !Double.TryParse(value, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.GetCultureInfo("en-US"), out result) &&
                // Finally try in invariant culture
                !Double.TryParse(value, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out result))
            {
                result = defaultValue;
            }
            return result;
        }

        /// <summary>
        /// Maps the fixed line layout into a NewKpoInputData. Indices 0 to 15 are required and 16
        /// is optional free text. Update and delete files also carry the marker at 17 and the id at
        /// 18. It depends on readFile having filled fileLines from the same file.
        /// </summary>
        private NewKpoInputData getKpoRequest(BdoFileType fType)
        {
            NewKpoInputData kpo = new NewKpoInputData();

            kpo.fileType = fType;
            kpo.clientId = fileLines[0];
            kpo.clientSecret = fileLines[1];
            kpo.province = fileLines[2];
            kpo.district = fileLines[3];
            kpo.commune = fileLines[4];
            kpo.locality = fileLines[5];
            kpo.street = fileLines[6];
            kpo.buildingNumber = fileLines[7];
            kpo.localNumber = fileLines[8];
            kpo.przewoznikNip = fileLines[9];
            kpo.odbiorcaNip = fileLines[10];
            kpo.wasteCode = fileLines[11];
            kpo.wasteProcessCode = fileLines[12];
            kpo.carNumber = fileLines[13];
            // An unparsable mass becomes 0 instead of failing the file.
            kpo.wasteMass = GetDouble(fileLines[14], 0d);
            
            kpo.plannedTransportTime = fileLines[15];


            // A 16-line file has no index 16; the out-of-range exception is swallowed and info
            // keeps its default value.
            try
            {
                kpo.info = fileLines[16];
            }
            catch (Exception ex) { }

            // Update and delete files need a line at index 18. With exactly 18 lines this read
            // throws, and the catch in processFile's switch answers with an .err file.
            if (new List<BdoFileType>() { BdoFileType.deleteKpo, BdoFileType.updateKpo }.Contains(fType))
            {
                kpo.kpoId = fileLines[18];
            }

            return kpo;
        }

        /// <summary>
        /// A .readed file left by an earlier request of the same name is replaced, as its result
        /// files are, so the new request is not sent again on the next tick.
        /// </summary>
        private void markFileAsReaded(string baseFilePath) {
            // File.Delete does nothing when no .readed file exists yet. Any failure here is
            // swallowed; if Move fails, the input keeps its extension and is picked up again on
            // the next tick.
            try
            {
                File.Delete(Path.ChangeExtension(baseFilePath, ".readed"));
                File.Move(baseFilePath, Path.ChangeExtension(baseFilePath, ".readed"));
            }
            catch (Exception ex) { }
        }

        /// <summary>
        /// Writes the API response text to x.ok and then renames the input. An exception from the
        /// write is not caught here, so it reaches the caller's catch, which writes an .err file
        /// instead.
        /// </summary>
        private void saveKpoOkFile(string baseFilePath, string fileContent) {
            File.WriteAllText(Path.ChangeExtension(baseFilePath, ".ok"), fileContent);
            markFileAsReaded(baseFilePath);
        }

        /// <summary>
        /// Writes each message on its own line. The input is renamed only after the .err file is
        /// written, and any failure is swallowed, which leaves the input in place for the next
        /// tick.
        /// </summary>
        private void saveKpoErrorFile(string baseFilePath, List<string> fileContent) {
            try
            {
                File.WriteAllLines(Path.ChangeExtension(baseFilePath, ".err"), fileContent.ToArray());
                markFileAsReaded(baseFilePath);
            }
            catch (Exception ex) { }
                      
        }

        /// <summary>
        /// Single-message form, used for exceptions and for unknown files, with the same rename and
        /// failure handling as the list form.
        /// </summary>
        private void saveKpoErrorFile(string baseFilePath, string fileContent) {
            try
            {
                File.WriteAllText(Path.ChangeExtension(baseFilePath, ".err"), fileContent);
                markFileAsReaded(baseFilePath);
            }
            catch (Exception ex) { }
           
        }

        /// <summary>
        /// Runs every filled section of one JSON request in a fixed order: NewKeo, Action,
        /// DeleteKeo, EditKeo, KeoVerify, AddEntryPrzyjete and DeleteKeoEntryPrzyjete. Each item
        /// gets its own BdoApiClient call with the request's ClientId and ClientSecret, and the
        /// results collect in kEOJsonOutput. Msg serves as the error flag for the whole request:
        /// whichever section sets it last decides the text, and once it is set only that text is
        /// written.
        /// </summary>
        public void processFileJson(string filePath)
        {
            KEOJsonOutput kEOJsonOutput = new KEOJsonOutput();
            KeoJsonInput inData = null;
            try
            {
                // A null result, as Json.NET gives for empty text, skips every section below.
                inData = JsonConvert.DeserializeObject<KeoJsonInput>(File.ReadAllText(filePath, System.Text.Encoding.GetEncoding(1250)));
            }
            catch(Exception ex)
            {
                // A malformed JSON file is answered with its parse error and renamed, so it is
                // not read again on every tick.
                kEOJsonOutput.Msg = ex.Message;
                markFileAsReaded(filePath);
                // Path.ChangeExtension adds the dot, so x.json becomes x.jsonerror. The rename
                // above does not interfere, because only the path string is used here.
                File.WriteAllText(Path.ChangeExtension(filePath, "jsonerror"), kEOJsonOutput.Msg, System.Text.Encoding.GetEncoding(1250));
                return;
            }

            try
            {
                if(inData != null)
                {
                    // NewKeo items are sent only when MiejsceDzialalnosci is also present; without
                    // it the list is ignored and no message is set.
                    if(inData.NewKeo!=null && inData.MiejsceDzialalnosci!=null)
                    {
                        foreach(var newKeo in inData.NewKeo)
                        {
                            kEOJsonOutput.NewKeo.Add(new BdoApiClient().KEO(newKeo, inData.MiejsceDzialalnosci, inData.ClientId, inData.ClientSecret));
                        }
                    }

                    // Actions are compared after ToUpper, so getEupList and GETEUPLIST pick the
                    // same branch; at most one branch runs per request.
                    if (inData.Action != null)
                    {
                        if (inData.Action.ToUpper().Equals("GETEUPLIST"))
                        {
                            string msg = string.Empty;
                            kEOJsonOutput.EupList = new BdoApiClient().GetEupList(inData.ClientId, inData.ClientSecret, out msg);
                            // A blank msg clears Msg to null, so the list is written as a normal
                            // response.
                            if (msg.Trim() != "")
                            {
                                kEOJsonOutput.Msg = msg;
                            }
                            else
                            {
                                kEOJsonOutput.Msg = null;
                            }

                            // A null or empty list replaces any API message with the fixed "Brak
                            // wyników" text, which sends the request to .jsonerror.
                            if (kEOJsonOutput.EupList==null || kEOJsonOutput.EupList.Count==0)
                            {
                                kEOJsonOutput.Msg = "Brak wyników";
                            }

                        }
                        // The chain goes on from the GETEUPLIST branch above, so an action that no
                        // branch knows reaches the last else and is answered with an error.
                        else if (inData.Action.ToUpper().Equals("GETEUPLISTBYCOMPANYID"))
                        {
                            string msg = string.Empty;
                            kEOJsonOutput.EupListByCompanyId = new BdoApiClient().GetEupListByCompanyId(inData.ClientId, inData.ClientSecret, inData.EupId, inData.SearchTxt, out msg);
                            if (msg.Trim() != "")
                            {
                                kEOJsonOutput.Msg = msg;
                            }
                            else
                            {
                                kEOJsonOutput.Msg = null;
                            }

                            // Unlike GETEUPLIST, only a non-null empty list sets the fixed text. A
                            // null list with a blank msg leaves Msg null, and the response file
                            // then has no section for it.
                            if (kEOJsonOutput.EupListByCompanyId != null && kEOJsonOutput.EupListByCompanyId.Count == 0)
                            {
                                kEOJsonOutput.Msg = "Brak wyników";
                            }

                        }
                        else if (inData.Action.ToUpper().Equals("WASTECODELIST"))
                        {
                            // This call has no message output, so Msg changes only when the list
                            // is null or empty.
                            kEOJsonOutput.WasteCodeList = new BdoApiClient().GetWasteCodeList(inData.MiejsceDzialalnosci, inData.ClientId, inData.ClientSecret);
                            if (kEOJsonOutput.WasteCodeList == null || kEOJsonOutput.WasteCodeList.Count == 0)
                            {
                                kEOJsonOutput.Msg = "Brak wyników";
                            }
                        }
                        else if (inData.Action.ToUpper().Equals("SEARCHCOMPANY"))
                        {
                            List<PodmiotGetResponse> pl = new List<PodmiotGetResponse>();
                            // pl is an out argument, so the list created above is replaced by
                            // whatever FindPodmiot assigns. The boolean is the only difference
                            // from SEARCHCOMPANYALL, which passes true.
                            new BdoApiClient().FindPodmiot(inData.ClientId, inData.ClientSecret, inData.EupId, inData.SearchTxt, false, out pl);
                            kEOJsonOutput.Companies.AddRange(pl);
                            if (pl.Count == 0)
                            {
                                kEOJsonOutput.Msg = "Brak wyników";
                            }
                        }
                        else if (inData.Action.ToUpper().Equals("SEARCHCOMPANYALL"))
                        {
                            List<PodmiotGetResponse> pl = new List<PodmiotGetResponse>();
                            new BdoApiClient().FindPodmiot(inData.ClientId, inData.ClientSecret, inData.EupId, inData.SearchTxt, true, out pl);
                            kEOJsonOutput.Companies.AddRange(pl);
                            if (pl.Count == 0)
                            {
                                kEOJsonOutput.Msg = "Brak wyników";
                            }
                        }
                        else if (inData.Action.Trim() != "")
                        {
                            kEOJsonOutput.Msg = "Nierozpoznana akcja " + inData.Action;
                        }

                    }

                    // This and the later sections run even when an earlier section has already set
                    // Msg, but their results are then not written.
                    if(inData.DeleteKeo!=null && inData.DeleteKeo.Count > 0)
                    {
                        foreach(var keoId in inData.DeleteKeo)
                        {
                            NewKpoResult res = new BdoApiClient().KEODelete(keoId, inData.MiejsceDzialalnosci, inData.ClientId, inData.ClientSecret);
                            // A success and a result flagged cantBeDeleted both go into the output
                            // list. Any other failure sets the request-wide Msg instead, so one
                            // such failure sends the whole request to .jsonerror.
                            if (res.status || res.cantBeDeleted)
                            {
                                // Only the first message is kept for the output entry; a missing
                                // or empty list gives an empty Msg.
                                kEOJsonOutput.DeleteKeo.Add(new DeleteKeoOutput() { KeoId = keoId, Msg = res.msg!=null && res.msg.Count>0 ? res.msg[0]:"", Status = res.status });
                            }
                            else
                            {
                                // Messages are joined with spaces and trimmed. When nothing is
                                // left, the fixed fallback text is used; for example, {"", " "}
                                // joins to two spaces, trims to empty and yields the fallback.
                                string msg = res.msg!=null ? string.Join(" ",res.msg).Trim() : "";
                                kEOJsonOutput.Msg = msg == "" ? "Nie udało się usunąć karty KEO." : msg;
                            }
                        }
                    }

                    if(inData.EditKeo!=null && inData.EditKeo.Count > 0)
                    {
                        foreach(var keo in inData.EditKeo)
                        {
                            var result = new BdoApiClient().KEOEdit(keo, inData.MiejsceDzialalnosci, inData.ClientId, inData.ClientSecret);
                            // The output entry copies KeoId and TmpId from the input item, which
                            // pairs each result with the item it came from.
                            kEOJsonOutput.UpdateKeo.Add(new UpdateKeoOutput() { KeoId = keo.KeoId, Msg= result.Msg, Status = result.Status, TmpId = keo.TmpId });
                        }
                    }

                    if (inData.KeoVerify != null && inData.KeoVerify.Count > 0)
                    {
                        foreach (var keo in inData.KeoVerify)
                        {
                            kEOJsonOutput.VerifyKeo.Add(new BdoApiClient().KEOVerify(keo, inData.MiejsceDzialalnosci, inData.ClientId, inData.ClientSecret));
                        }
                    }

                    if (inData.AddEntryPrzyjete != null && inData.AddEntryPrzyjete.Count > 0)
                    {
                        foreach (var addEntry in inData.AddEntryPrzyjete)
                        {
                            kEOJsonOutput.AddEntryPrzyjete.Add(new BdoApiClient().AddEntryPrzyjete(addEntry, inData.MiejsceDzialalnosci, inData.ClientId, inData.ClientSecret));
                        }
                    }

                    if (inData.DeleteKeoEntryPrzyjete != null && inData.DeleteKeoEntryPrzyjete.Count > 0)
                    {
                        foreach (var keoCollectedId in inData.DeleteKeoEntryPrzyjete)
                        {
                            // Each entry is reported with its own status and message; failures
                            // here do not set the request-wide Msg.
                            StatusMsgResult smr = new BdoApiClient().KEOEntryPrzyjeteDelete(keoCollectedId, inData.MiejsceDzialalnosci, inData.ClientId, inData.ClientSecret);
                            kEOJsonOutput.DeleteKeoEntryPrzyjete.Add(new DeleteEntryPrzyjeteOutput() { KeoCollectedId = keoCollectedId,  Msg = smr.msg, Status = smr.status });
                        }
                    }
                }

                //Przeniesienie przetworzonego już pliku do nazwy z rozszerzeniem "readed"
                markFileAsReaded(filePath);

                // The response is chosen only after the input has been renamed. With Msg null, the
                // collected results go to x.jsonresp through SaveTxtFileForJsonRequest; otherwise
                // only the Msg text goes to x.jsonerror.
                if (kEOJsonOutput.Msg == null || kEOJsonOutput.Equals(string.Empty))
                {
                    SaveTxtFileForJsonRequest(kEOJsonOutput, Path.ChangeExtension(filePath, "jsonresp"));
                }
                else
                {
                    File.WriteAllText(Path.ChangeExtension(filePath, "jsonerror"), kEOJsonOutput.Msg, System.Text.Encoding.GetEncoding(1250));
                }

            }
            catch(Exception ex)
            {
                // An exception from any call before markFileAsReaded leaves the .json in place, so
                // the whole request runs again on the next tick, including calls that had already
                // succeeded.
                Logger.Log("[processFileJson]"+ex.Message);
            }
        }

        /// <summary>
        /// Writes the output as alternating lines, a field name followed by its value, section
        /// after section in a fixed order. The list grows across sections, and the file is
        /// rewritten after each non-empty one, so the final file holds every section. For example,
        /// two NewKeo items of 8 lines each and one DeleteKeo item of 6 lines give 22 lines. When
        /// every section is empty, no file is written.
        /// </summary>
        private void SaveTxtFileForJsonRequest(KEOJsonOutput outData, string filePath)
        {
            // This local list shadows the fileLines field, which stays untouched.
            List<string> fileLines = new List<string>();
            if(outData.NewKeo!=null && outData.NewKeo.Count > 0)
            {
                foreach(var nKeo in outData.NewKeo)
                {
                    fileLines.Add("TmpId");
                    fileLines.Add(nKeo.TmpId);
                    fileLines.Add("KeoId");
                    fileLines.Add(nKeo.KeoId);
                    fileLines.Add("CardNumber");
                    fileLines.Add(nKeo.CardNumber);
                    fileLines.Add("Msg");
                    fileLines.Add(nKeo.Msg);
                }
                File.WriteAllLines(filePath, fileLines.ToArray(), System.Text.Encoding.GetEncoding(1250));
            }


            if (outData.EupList != null && outData.EupList.Count > 0)
            {
                foreach (var eup in outData.EupList)
                {
                    fileLines.Add("eupId");
                    fileLines.Add(eup.eupId);
                    fileLines.Add("companyId");
                    fileLines.Add(eup.companyId);
                    fileLines.Add("name");
                    fileLines.Add(eup.name);
                    fileLines.Add("identificationNumber");
                    fileLines.Add(eup.identificationNumber);
                    fileLines.Add("province");
                    fileLines.Add(eup.province);
                    fileLines.Add("district");
                    fileLines.Add(eup.district);
                    fileLines.Add("commune");
                    fileLines.Add(eup.commune);
                    fileLines.Add("locality");
                    fileLines.Add(eup.locality);
                    fileLines.Add("street");
                    fileLines.Add(eup.street);
                    fileLines.Add("buildingNumber");
                    fileLines.Add(eup.buildingNumber);
                    fileLines.Add("localNumber");
                    fileLines.Add(eup.localNumber);
                    fileLines.Add("isActive");
                    // Booleans go through bool.ToString, so they appear as True or False.
                    fileLines.Add(eup.isActive.ToString());
                }
                File.WriteAllLines(filePath, fileLines.ToArray(), System.Text.Encoding.GetEncoding(1250));
            }

            if (outData.EupListByCompanyId != null && outData.EupListByCompanyId.Count > 0)
            {
                foreach (var item in outData.EupListByCompanyId)
                {
                    fileLines.Add("eupId");
                    fileLines.Add(item.eupId);
                    fileLines.Add("companyId");
                    fileLines.Add(item.companyId);
                    fileLines.Add("registrationNumber");
                    fileLines.Add(item.registrationNumber);
                    fileLines.Add("name");
                    fileLines.Add(item.name);
                    fileLines.Add("address");
                    fileLines.Add(item.address);
                    fileLines.Add("buildingNumber");
                    fileLines.Add(item.buildingNumber);
                    fileLines.Add("localNumber");
                    fileLines.Add(item.localNumber);
                    fileLines.Add("postalCode");
                    fileLines.Add(item.postalCode);
                    fileLines.Add("teryt");
                    fileLines.Add(item.teryt);
                }
                File.WriteAllLines(filePath, fileLines.ToArray(), System.Text.Encoding.GetEncoding(1250));
            }

            if (outData.WasteCodeList != null && outData.WasteCodeList.Count > 0)
            {
                foreach (var wc in outData.WasteCodeList)
                {
                    fileLines.Add("wasteCodeId");
                    fileLines.Add(wc.wasteCodeId.ToString());
                    fileLines.Add("dateCreated");
                    fileLines.Add(wc.dateCreated);
                    fileLines.Add("code");
                    fileLines.Add(wc.code);
                    fileLines.Add("description");
                    fileLines.Add(wc.description);
                    fileLines.Add("isDangerous");
                    fileLines.Add(wc.isDangerous.ToString());
                    fileLines.Add("deleted");
                    fileLines.Add(wc.deleted.ToString());
                    fileLines.Add("level");
                    fileLines.Add(wc.level.ToString());
                    fileLines.Add("parentId");
                    // parentId is written through ToString, so for a nullable value with no value
                    // the line is empty.
                    fileLines.Add(wc.parentId.ToString());

                }
                File.WriteAllLines(filePath, fileLines.ToArray(), System.Text.Encoding.GetEncoding(1250));
            }


            if (outData.DeleteKeo != null && outData.DeleteKeo.Count > 0)
            {
                foreach (var delKeo in outData.DeleteKeo)
                {
                    fileLines.Add("KeoId");
                    fileLines.Add(delKeo.KeoId);
                    fileLines.Add("Status");
                    fileLines.Add(delKeo.Status.ToString());
                    fileLines.Add("Msg");
                    fileLines.Add(delKeo.Msg);
                }
                File.WriteAllLines(filePath, fileLines.ToArray(), System.Text.Encoding.GetEncoding(1250));
            }

            if (outData.UpdateKeo != null && outData.UpdateKeo.Count > 0)
            {
                foreach (var upKeo in outData.UpdateKeo)
                {
                    fileLines.Add("KeoId");
                    fileLines.Add(upKeo.KeoId);
                    fileLines.Add("TmpId");
                    fileLines.Add(upKeo.TmpId);
                    fileLines.Add("Status");
                    fileLines.Add(upKeo.Status.ToString());
                    fileLines.Add("Msg");
                    fileLines.Add(upKeo.Msg);
                }
                File.WriteAllLines(filePath, fileLines.ToArray(), System.Text.Encoding.GetEncoding(1250));
            }

            if (outData.VerifyKeo != null && outData.VerifyKeo.Count > 0)
            {
                foreach (var verKeo in outData.VerifyKeo)
                {
                    // When Item is null every Keo.* value becomes an empty line, so each
                    // verification still takes the same 24 lines.
                    fileLines.Add("Status");
                    fileLines.Add(verKeo.Status.ToString()) ;
                    fileLines.Add("Msg");
                    fileLines.Add(verKeo.Msg);
                    fileLines.Add("Keo.Id");
                    fileLines.Add(verKeo.Item != null ? verKeo.Item.keoId : "");
                    fileLines.Add("Keo.Year");
                    fileLines.Add(verKeo.Item != null ? verKeo.Item.year.ToString() : "");
                    fileLines.Add("Keo.CardNumber");
                    fileLines.Add(verKeo.Item != null ? verKeo.Item.cardNumber : "");
                    fileLines.Add("Keo.WasteCode");
                    fileLines.Add(verKeo.Item != null ? verKeo.Item.wasteCode : "");
                    fileLines.Add("Keo.CreatedByUser");
                    fileLines.Add(verKeo.Item != null ? verKeo.Item.createdByUser : "");
                    fileLines.Add("Keo.CanBeDeleted");
                    fileLines.Add(verKeo.Item != null ? verKeo.Item.canBeDeleted.ToString() : "");
                    fileLines.Add("Keo.WasteCodeExtended");
                    fileLines.Add(verKeo.Item != null ? verKeo.Item.wasteCodeExtended.ToString() : "");
                    fileLines.Add("Keo.WasteCodeExtendedDescription");
                    fileLines.Add(verKeo.Item != null ? verKeo.Item.wasteCodeExtendedDescription : "");
                    fileLines.Add("Keo.HazardousWasteReclassification");
                    fileLines.Add(verKeo.Item != null ? verKeo.Item.hazardousWasteReclassification.ToString() : "");
                    fileLines.Add("Keo.HazardousWasteReclassificationDescription");
                    fileLines.Add(verKeo.Item != null ? verKeo.Item.hazardousWasteReclassificationDescription : "");
                }
                File.WriteAllLines(filePath, fileLines.ToArray(), System.Text.Encoding.GetEncoding(1250));
            }

            if (outData.AddEntryPrzyjete != null && outData.AddEntryPrzyjete.Count > 0)
            {
                foreach (var addEntryPrzy in outData.AddEntryPrzyjete)
                {
                    fileLines.Add("KeoCollectedId");
                    fileLines.Add(addEntryPrzy.KeoCollectedId);
                    fileLines.Add("CollectedDate");
                    fileLines.Add(addEntryPrzy.CollectedDate);
                    fileLines.Add("CollectedMass");
                    fileLines.Add(addEntryPrzy.CollectedMass.ToString());
                    fileLines.Add("CollectionWay");
                    fileLines.Add(addEntryPrzy.CollectionWay);
                    fileLines.Add("KeoId");
                    fileLines.Add(addEntryPrzy.KeoId);
                    fileLines.Add("KpoId");
                    fileLines.Add(addEntryPrzy.KpoId);
                    fileLines.Add("Msg");
                    fileLines.Add(addEntryPrzy.Msg);
                    fileLines.Add("Status");
                    fileLines.Add(addEntryPrzy.Status.ToString());
                }
                File.WriteAllLines(filePath, fileLines.ToArray(), System.Text.Encoding.GetEncoding(1250));
            }

            if (outData.DeleteKeoEntryPrzyjete != null && outData.DeleteKeoEntryPrzyjete.Count > 0)
            {
                foreach (var addEntryPrzy in outData.DeleteKeoEntryPrzyjete)
                {
                    fileLines.Add("KeoCollectedId");
                    fileLines.Add(addEntryPrzy.KeoCollectedId);
                    fileLines.Add("Status");
                    fileLines.Add(addEntryPrzy.Status.ToString());
                    fileLines.Add("Msg");
                    fileLines.Add(addEntryPrzy.Msg);
                }
                File.WriteAllLines(filePath, fileLines.ToArray(), System.Text.Encoding.GetEncoding(1250));
            }

            // Companies come last, at 24 lines per company, after all the other sections.
            if (outData.Companies != null && outData.Companies.Count > 0)
            {
                foreach (PodmiotGetResponse item in outData.Companies)
                {
                    fileLines.Add("companyId");
                    fileLines.Add(item.companyId);
                    fileLines.Add("registrationNumber");
                    fileLines.Add(item.registrationNumber);
                    fileLines.Add("name");
                    fileLines.Add(item.name);
                    fileLines.Add("nip");
                    fileLines.Add(item.nip);
                    fileLines.Add("nipEu");
                    fileLines.Add(item.nipEu);
                    fileLines.Add("pesel");
                    fileLines.Add(item.pesel);
                    fileLines.Add("country");
                    fileLines.Add(item.country);
                    fileLines.Add("address");
                    fileLines.Add(item.address);
                    fileLines.Add("buildingNumber");
                    fileLines.Add(item.buildingNumber);
                    fileLines.Add("localNumber");
                    fileLines.Add(item.localNumber);
                    fileLines.Add("postalCode");
                    fileLines.Add(item.postalCode);
                    fileLines.Add("teryt");
                    fileLines.Add(item.teryt);
                }
                File.WriteAllLines(filePath, fileLines.ToArray(), System.Text.Encoding.GetEncoding(1250));
            }


        }


        /// <summary>
        /// Reads and classifies one text file, sends it through BdoApiClient according to its type,
        /// and then tries to write x.ok or x.err and rename the input to x.readed. newKpo and
        /// updateKpo make the same KPO call and differ only in the fileType and the id that
        /// getKpoRequest puts into the request; deleteKpo uses KPODelete.
        /// </summary>
        public void processFile(string filePath)
        {
            Logger.Log("odczytuje plik " + filePath);
            try
            {
                BdoFileType fileType = readFile(filePath);

                switch (fileType)
                {
                    // Example: a 17-line file is newKpo. A true status writes newKpoResponse to
                    // x.ok and renames x.txt to x.readed. A false status writes each res.msg entry
                    // on its own line to x.err.
                    case BdoFileType.newKpo:
                        try
                        {
                            NewKpoResult res = new BdoApiClient().KPO(this.getKpoRequest(fileType));
                            if (res.status)
                            {
                                this.saveKpoOkFile(filePath, res.newKpoResponse);
                            }
                            else
                            {
                                this.saveKpoErrorFile(filePath, res.msg);
                            }
                        }
                        catch (Exception ex) {
                            this.saveKpoErrorFile(filePath, ex.Message);
                        }
                        break;

                    case BdoFileType.updateKpo:
                        try
                        {
                            NewKpoResult res = new BdoApiClient().KPO(this.getKpoRequest(fileType));
                            if (res.status)
                            {
                                this.saveKpoOkFile(filePath, res.newKpoResponse);
                            }
                            else
                            {
                                this.saveKpoErrorFile(filePath, res.msg);
                            }
                        }
                        catch (Exception ex)
                        {
                            this.saveKpoErrorFile(filePath, ex.Message);
                        }
                        break;

                    case BdoFileType.deleteKpo:
                        try
                        {
                            // getKpoRequest still reads every line from 0 to 15 as well as the id
                            // at 18, so a delete file needs the full layout.
                            NewKpoResult res = new BdoApiClient().KPODelete(this.getKpoRequest(fileType));
                            if (res.status)
                            {
                                this.saveKpoOkFile(filePath, res.newKpoResponse);
                            }
                            else
                            {
                                this.saveKpoErrorFile(filePath, res.msg);
                            }
                        }
                        catch (Exception ex)
                        {
                            this.saveKpoErrorFile(filePath, ex.Message);
                        }
                        break;

                    // Unknown files get an .err file and are renamed, so they are not tried again.
                    case BdoFileType.unknown: this.saveKpoErrorFile(filePath, "Nierozpoznany plik wejściowy"); break;
                   
                }
                
            }
            catch(Exception ex)
            {
                // Catches failures in readFile itself, such as a file that cannot be read, and
                // still answers with an .err file.
                this.saveKpoErrorFile(filePath, ex.Message);
            }
        }


    }


    /// <summary>
    /// Holds the folder to poll, fixed when the object is built, and lists the request files in it.
    /// </summary>
    class FolderMonitor {

        string monitorPath = string.Empty;

        public FolderMonitor() {
            try
            {
                // If reading the configured path throws, the process's current directory is polled
                // instead and the error is logged.
                this.monitorPath = AppConfig.Instance.getMonitoringPath();
            }
            catch(Exception ex)
            {
                monitorPath = Directory.GetCurrentDirectory();
                Logger.Log("[FolderMonitor]" + ex.Message);
            }
            Logger.Log("[FolderMonitor] Monitorowany katalog "+monitorPath);
        }


        /// <summary>
        /// Returns .txt files first and .json files after them, so within one tick text requests
        /// run before JSON ones. Renamed inputs and outputs (.readed, .ok, .err, .jsonresp,
        /// .jsonerror) match neither pattern.
        /// </summary>
        public string[] getFiles() {
            try
            {
                string[] files = Directory.GetFiles(this.monitorPath, "*.txt");
                string[] jsonFiles = Directory.GetFiles(this.monitorPath, "*.json");

                List<string> allFiles = new List<string>();

                allFiles.AddRange(files);
                allFiles.AddRange(jsonFiles);

                return allFiles.ToArray();

            }
            catch(Exception ex)
            {
                Logger.Log("[getFiles]" + ex.Message);
                // A listing failure gives an empty array, so that tick processes nothing and the
                // timer restarts as usual.
                return new string[0];
            }
        }

    }

    class KPORequest: BDOLib.RestTypes.KPORequestBasic
    {
       
    }
}
