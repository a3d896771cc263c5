/*
 * Fills the four field lists in Settings from the add-asset configuration project and the generic
 * assets project. Load fetches both projects from _session, then builds every choice of the
 * AddAssetsFields field, the selected fields that exist in the assets project, every choice of the
 * AddAssetsUniqueFields field, and the selected unique fields. The order matters, because the last
 * step reads SelectedPossibleFields to add serial number and asset tag. A list is replaced only
 * when its multi-choice field is found in the configuration project, and entries with an ID
 * already in the list are skipped.
 */
using System.Configuration;
using System.Web;

using System.Collections.Generic;
using MqUtilsNET;
using MqCenCore;
using CyneZo;
using ServiceCensusCore.RequestEntities;
using static CyneZo.Field;

namespace ServiceCensusCore
{
    public partial class AddAssetConfig
    {

        /// <summary>
        /// Created empty by the constructor; each load step replaces one of its lists with a new
        /// one.
        /// </summary>
        public AddAssetSettings Settings;

        public AddAssetConfig(MqCenCore.MqCensusSessionCore session)
        {
            this.Settings = new AddAssetSettings();
            _session = session;
        }
        public void Load()
        {
            VNProject project = _session.Projects.Get(VNProject.ProjTemplate.ADD_ASSET_CONFIG);
            VNProject projectAssets = _session.Projects.Get(VNProject.ProjTemplate.GENERIC_ASSETS);

            // Must run before LoadSelectedUniqueFields, which reads the SelectedPossibleFields
            // list built here.
            LoadAllPossibleFields(project);
            LoadSelectedPossibleFields(project, projectAssets);
            LoadAllPossibleUniqueFields(project);
            LoadSelectedUniqueFields(project, projectAssets);
        }

        private void LoadAllPossibleFields(VNProject configProject)
        {
            //*** Load possible field from Add Asset Configuration 
            //Get field definition from configuretion project field
            Field MultiChoice_fAddAsset = configProject.Fields.GetField(MqCenCore.ConfigurationItem.DtsFields.AddAssetsFields);

            if (MultiChoice_fAddAsset != null)
            {
                this.Settings.AllPossibleFields = new List<FieldSimple>();
                // Every choice becomes an option, captioned by its choice name, whether or not the
                // assets project has a field with that ID.
                List<ChoiceValue> ITchoices = MultiChoice_fAddAsset.ChoiceValues.GetChoices();
                foreach (ChoiceValue choiceValue in ITchoices)
                {
                    FieldSimple fld = new FieldSimple();
                    fld.ID = choiceValue.ID;
                    fld.Caption = choiceValue.Name;
                    // For a repeated ID the first caption is kept.
                    if (!this.Settings.AllPossibleFields.Exists(x => x.ID == fld.ID))
                    {
                        this.Settings.AllPossibleFields.Add(fld);
                    }
                }
            }
        }

        private void LoadSelectedPossibleFields(VNProject configProject, VNProject assetsProject)
        {
            //*** Load Posible Fields Selected at configuration project
            // Get control  definition from configuretion project field
            Field MultiChoice_fAddAssetNF = configProject.Fields.GetField(MqCenCore.ConfigurationItem.DtsFields.AddAssetsFields);
            if (MultiChoice_fAddAssetNF != null)
            {
                this.Settings.SelectedPossibleFields = new List<FieldSimple>();

                DtsRecord record = configProject.Records.GetRecord((int)MqCenCore.ConfigurationItem.ConfigurationData.AddAssets, false);
                MultiChoiceValues multiChoice = record.GetFieldValueMC(MqCenCore.ConfigurationItem.DtsFields.AddAssetsFields);
                if (multiChoice != null)
                {
                    // These are the IDs of the choices selected in the AddAssets configuration
                    // record.
                    List<int> itIds = multiChoice.ValueIDs(MultiChoice_fAddAssetNF);
                    foreach (int fieldId in itIds)
                    {
                        // Selected IDs with no matching field in the assets project are dropped,
                        // and the caption is that field's label rather than the choice name.
                        if (assetsProject.Fields.Exists(fieldId))
                        {
                            FieldSimple fld = new FieldSimple();
                            fld.ID = fieldId;
                            fld.Caption = assetsProject.Fields.GetField(fieldId).LabelCaption;
                            if (!this.Settings.SelectedPossibleFields.Exists(x => x.ID == fld.ID))
                            {
                                this.Settings.SelectedPossibleFields.Add(fld);
                            }
                        }
                    }
                }
            }
        }

        private void LoadAllPossibleUniqueFields(VNProject configProject)
        {
            //*** Load possible field from Asset Unique Fields
            Field MultiChoice_fAddAssetUniqueNF = configProject.Fields.GetField(MqCenCore.ConfigurationItem.DtsFields.AddAssetsUniqueFields);

            if (MultiChoice_fAddAssetUniqueNF != null)
            {
                this.Settings.AllPossibleUniqueFields = new List<FieldSimple>();
                List<ChoiceValue> ITchoices = MultiChoice_fAddAssetUniqueNF.ChoiceValues.GetChoices();
                foreach (ChoiceValue choiceValue in ITchoices)
                {
                    FieldSimple fld = new FieldSimple();
                    fld.ID = choiceValue.ID;
                    fld.Caption = choiceValue.Name;
                    if (!this.Settings.AllPossibleUniqueFields.Exists(x => x.ID == fld.ID))
                    {
                        this.Settings.AllPossibleUniqueFields.Add(fld);
                    }
                }
            }
        }

        private void LoadSelectedUniqueFields(VNProject configProject, VNProject assetsProject)
        {
            //*** Load Posible Fields Unique Selected at configuration project
            Field MultiChoice_fAddAssetUniqueNF = configProject.Fields.GetField(MqCenCore.ConfigurationItem.DtsFields.AddAssetsUniqueFields);
            if (MultiChoice_fAddAssetUniqueNF != null)
            {
                this.Settings.SelectedUniqueFields = new List<FieldSimple>();

                DtsRecord record = configProject.Records.GetRecord((int)MqCenCore.ConfigurationItem.ConfigurationData.AddAssets, false);
                MultiChoiceValues multiChoice = record.GetFieldValueMC(MqCenCore.ConfigurationItem.DtsFields.AddAssetsUniqueFields);
                if (multiChoice != null)
                {
                    List<int> itIds = multiChoice.ValueIDs(MultiChoice_fAddAssetUniqueNF);

                    // Adding AssetTypeFull before the loop puts it first. The loop meets it again,
                    // but the duplicate check skips it. For example, selected [5, AssetTypeFull,
                    // 9] gives [AssetTypeFull, 5, 9].
                    if (itIds.Exists(x => x == MqCenCore.Asset.DtsFields.AssetTypeFull.ID))
                    {
                        this.AddSettingUniqueField(assetsProject, MqCenCore.Asset.DtsFields.AssetTypeFull.ID);
                    }
                    foreach (int fieldId in itIds)
                    {
                        this.AddSettingUniqueField(assetsProject, fieldId);
                    }
                }
                //*** Add special unique fields, those fields are not part of the list
                if (this.Settings.SelectedPossibleFields.Exists(x => x.ID == MqCenCore.Asset.DtsFields.SerialNumber.ID))
                {
                    // Serial number and then asset tag are appended after the configured unique
                    // fields whenever they are among the selected possible fields, even when they
                    // were not chosen as unique.
                    this.AddSettingUniqueField(assetsProject, MqCenCore.Asset.DtsFields.SerialNumber.ID);
                }
                if (this.Settings.SelectedPossibleFields.Exists(x => x.ID == MqCenCore.Asset.DtsFields.AssetTag.ID))
                {
                    this.AddSettingUniqueField(assetsProject, MqCenCore.Asset.DtsFields.AssetTag.ID);
                }
            }
        }

        /// <summary>
        /// Adds the field only if the assets project has it and its ID is not yet listed, captioned
        /// by the field's label.
        /// </summary>
        private void AddSettingUniqueField(VNProject assetsProject, int fldID)
        {
            if (assetsProject.Fields.Exists(fldID))
            {
                FieldSimple fld = new FieldSimple();
                fld.ID = fldID;
                fld.Caption = assetsProject.Fields.GetField(fldID).LabelCaption;
                if (!this.Settings.SelectedUniqueFields.Exists(x => x.ID == fld.ID))
                {
                    this.Settings.SelectedUniqueFields.Add(fld);
                }
            }
        }
    }
}
