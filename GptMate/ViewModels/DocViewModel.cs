/*
 * Manages the current user's list of uploaded documents. It loads the list from the doc service at
 * construction, lets a tapped document be opened for processing or deleted after confirmation, and
 * uploads a picked file. An upload copies the picked file into the cache directory under its own
 * name and then calls UploadFile with that name and the user id. The list is reloaded after an
 * upload or a successful delete, and DocList is replaced with the service's list rather than
 * modified in place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using GptMate.Models;
using GptMate.Services;
using GptMate.Views;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace GptMate.ViewModels
{
    public class DocViewModel : BaseViewModel
    {
        private List<GptDocument> docList = new List<GptDocument>();
        private bool isProcessing;
        public Command DocTapped { get; set; }

        public DocViewModel()
        {
            DocTapped = new Command<GptDocument>(ProcessSelectedDoc);
            // loadExistingDocList is async void, so the list fills in after the constructor
            // returns.
            loadExistingDocList();
        }


        private async void ProcessSelectedDoc(GptDocument doc)
        {
            string action = await Shell.Current.DisplayActionSheet(null, Settings.IsCN ? "取消" : "Cancel", null
                , new[] { Settings.IsCN ? "处理该文件" : "Process", Settings.IsCN ? "删除" : "Delete" });
            // Action-sheet text is matched in both languages; Cancel or a dismissal matches
            // neither branch.
            if (action == "处理该文件" || action == "Process")
            {
                var page = new DocProcessPage(doc);
                await Shell.Current.Navigation.PushAsync(page);
            }

            if (action == "删除" || action == "Delete")
            {
                string deleteAction = await Shell.Current.DisplayActionSheet(Settings.IsCN ? "确定要删除吗？" : "Are you sure you want to delete?"
                    , Settings.IsCN ? "取消" : "Cancel", null
                , new[] { Settings.IsCN ? "确定" : "Confirm" });
                if (deleteAction == "确定" || deleteAction == "Confirm")
                {
                    var temp = await DocService.DeleteDoc(doc);
                    // Only the exact reply "SUCCESS" shows the message and reloads the list; any
                    // other reply does nothing visible.
                    if (temp == "SUCCESS")
                    {
                        await Shell.Current.DisplayAlert("", Settings.IsCN ? "文件删除成功" : "The file has been successfully deleted.", "OK");
                        loadExistingDocList();
                    }
                }
            }
        }

        private async void loadExistingDocList()
        {

            IsProcessing = true;
            try
            {
                var doc = new GptDocument();
                doc.Userid = Settings.CurrentUser.Userid;
                DocList = await DocService.GetDocList(doc);
                IsProcessing = false;
            }
            catch (Exception)
            {
                await Shell.Current.DisplayAlert("", Settings.IsCN ? "请稍后再试" : "Please try again shortly.", "OK");
            }
            IsProcessing = false;
        }

        public List<GptDocument> DocList
        {
            get => docList;
            set => SetProperty(ref docList, value);
        }

        public async void uploadDoc()
        {
            // The five-file limit is checked against the last loaded list, before the picker
            // opens.
            if (DocList.Count >= 5)
            {
                await Shell.Current.DisplayAlert("", Settings.IsCN ? "最多可同时处理五个文件" : "Up to five files can be processed.", "OK");
                return;
            }
            try
            {

                var result = await FilePicker.PickAsync();
                // A null result means the picker was dismissed, and nothing changes.
                if (result != null)
                {
                    IsProcessing = true;
                    var filename = Path.GetFileName(result.FullPath);
                    // The cached copy keeps the picked name, so picking a file with the same name
                    // again overwrites the earlier copy through File.Create.
                    var localFilePath = Path.Combine(FileSystem.CacheDirectory, filename);

                    using var myStream = await result.OpenReadAsync();
                    using (var localFileStream = File.Create(localFilePath))
                    {
                        await myStream.CopyToAsync(localFileStream);
                    }
                    var userId = Settings.CurrentUser.Userid;
                    // The copy is finished and its stream closed inside the using block before
                    // UploadFile runs.
                    await DocService.UploadFile(filename, userId);

                    // The reload is not awaited: IsProcessing is cleared on the next line while
                    // the reload may still be running, and the reload sets and clears the flag
                    // itself.
                    loadExistingDocList();
                    IsProcessing = false;
                }

            }
            catch (Exception)
            {
                IsProcessing = false;
                IsBusy = false;
                await Shell.Current.DisplayAlert("", Settings.IsCN ? "请稍后再试" : "Please try again shortly.", "OK");
            }
        }

        public bool IsProcessing
        {
            get => isProcessing;
            set => SetProperty(ref isProcessing, value);
        }
    }
}
