/*
 * Loads translation tables from JSON files in a "ZBraviNia-translation" folder under the BepInEx
 * config path and registers them in BrivovelTranslator.translations. Each file's name without its
 * extension becomes the language key, and each top-level JSON key maps to its value as a string.
 * loadJson runs the loading first and then records the folder in defaultPath. Any missing folder
 * is created during the file lookup itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using BepInEx;
using LitJson; // For JSON deserialization

namespace BraviNia
{
    public class JsonLoader
    {
        /// <summary>
        /// Stays empty until justDefaultPath or createDefaultPath runs.
        /// </summary>
        public string defaultPath = string.Empty;
        
        /// <summary>
        /// LoadTranslations creates the folder through jsonFilePath, so by the time justDefaultPath
        /// sets defaultPath the folder already exists. justDefaultPath itself never touches the
        /// disk.
        /// </summary>
        public void loadJson(){
            LoadTranslations();     
            justDefaultPath();  
        }

        public void justDefaultPath(){
            string pluginFolder = Paths.ConfigPath;
            string folderName = "ZBraviNia-translation/";
            string folderPath = Path.Combine(pluginFolder, folderName);
            defaultPath = folderPath;
        }
        /// <summary>
        /// Same path as justDefaultPath, but this version creates the folder when it is missing, or
        /// logs that it already exists.
        /// </summary>
        public void createDefaultPath(){
            string pluginFolder = Paths.ConfigPath;
            string folderName = "ZBraviNia-translation/";
            string folderPath = Path.Combine(pluginFolder, folderName);
            if (!Directory.Exists(folderPath)){
                CreateFolder(folderPath);
            }else{
                Debug.Log("ZBraviNia: Folder already exists: " + folderPath);
            }
            defaultPath = folderPath;
        }

        /// <summary>
        /// folderName only appears in the log message. The search always runs in the translation
        /// folder, with extension used as a search pattern such as "*.json".
        /// </summary>
        string[] jsonFilePath(string folderName, string extension){
            string pluginFolder = Paths.ConfigPath;
            string translationFolder = "ZBraviNia-translation/";
            string folderPath = Path.Combine(pluginFolder, translationFolder);
            // Ensure the folder exists
            if (!Directory.Exists(folderPath)){ // Check if folder exists
                CreateFolder(folderPath); // Create folder if needed
            }else{
                Debug.Log("ZBraviNia: Folder already exists: " + folderPath);
            }
            // Find all JSON files in the folder
            string[] jsonFiles = Directory.GetFiles(folderPath, extension);
            Debug.Log("ZBraviNia:"+ folderName+ " Json Files Found: " + jsonFiles.Length);
            return jsonFiles;
        }

        /// <summary>
        /// Failures are logged and not rethrown, so the caller goes on to list the folder anyway.
        /// </summary>
        static void CreateFolder(string path){
            try{
                Directory.CreateDirectory(path);
                Debug.Log("ZBraviNia: Folder created successfully.");
            }catch (Exception ex){
                Debug.Log("ZBraviNia: Error creating folder: " + ex.Message);
            }
        }
        /// <summary>
        /// number counts only the files added to the translation registry, so skipped malformed
        /// files are left out of the final log line.
        /// </summary>
        void LoadTranslations(){
            int number = 0;
            
            string[] files = jsonFilePath("Translation","*.json");
            foreach (string filePath in files){
                // For example, "German.json" gives the key "German". Launch's patches look up this
                // key by the game's selected language name.
                string fileName = Path.GetFileNameWithoutExtension(filePath);  // Lets just use as the key without .json extention
                string jsonText = File.ReadAllText(filePath);
                JsonData jsonData;
                try{
                    jsonData = JsonMapper.ToObject(jsonText); // Parse JSON
                }catch (JsonException ex){
                    // A malformed file is skipped, so the remaining files still load.
                    Debug.LogError("ZBraviNia: Loading FAILED file: " + filePath + " (" + ex.Message + ")");
                    continue;
                }
                Dictionary<string, string> translation = new Dictionary<string, string>();
                

                // Only top-level keys are read, and each value is stored through ToString. A later
                // duplicate key within one file overwrites the earlier one through the indexer.
                foreach (string key in jsonData.Keys){
                        translation[key] = jsonData[key].ToString(); // Convert to string
                }
            

                if (translation != null){
                    BrivovelTranslator.translations.Add(fileName, translation);
                    Debug.Log("ZBraviNia: Json Files Language: " + fileName);
                    number = number+ 1;
                }else{
                    Debug.LogError("ZBraviNia: Loading FAILED file: " + filePath);
                }
            }

            Debug.Log("ZBraviNia: Translation JsonFiles Loaded: " + number);
        }
    }
}
