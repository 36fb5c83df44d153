/*
 * Collects a name and a directory location for a new Group Policy object. Once both are present,
 * Validate creates the object through SetupGpoManager and keeps the result in CreatedGPO.
 */
using System;

namespace Dalnovik.SetupAssistant.ViewModel
{
    using Model;

    public class CreateGPOData : DialogData
    {
        public CreateGPOData()
        {
            // The browser is created up front so bindings and Validate find one from the start.
            Directory = new ActiveDirectoryBrowserVM();
        }

        public string Name { get; set; }

        public GpoInfo CreatedGPO { get; set; }

        public ActiveDirectoryBrowserVM Directory { get; set; }

        public override bool Validate(out string message)
        {
            try
            {
                if (String.IsNullOrEmpty(Name))
                {
                    message = "You have to enter a name for the GPO";
                    return false;
                }
                if (Directory.SelectedItem == null)
                {
                    message = "You have to select a path where you want to add the GPO";
                    return false;
                }
                // Validation has a side effect: each successful call runs creation again with the
                // current name and selected path.
                CreatedGPO = SetupGpoManager.CreateCurrentComputerGpoInfo(Name, Directory.SelectedItem.Path);
                message = "GPO created successfully";
            }
            catch (Exception)
            {
                message = "Error creating GPO";
                throw;
            }
            return true;
        }

        public override void SetUserInput(StepBase stepCommand)
        {
            //Do nothing
        }
    }
}
