/*
 * Converts a legacy application configuration into the current ApplicationConfiguration model.
 * FromLegacy copies the window and feature settings, writes any logo under the configured images
 * path, then walks the legacy parameter categories. ParseCategory recurses through subcategories,
 * CreateParameter maps each legacy descriptor to a new ParameterDescriptor, and HandleNumericType
 * chooses its .NET value type. The walk fills a flat parameter list and an ordered list of
 * category and page entries, which are attached at the end along with a Live Data page tree built
 * from the legacy data pages. Every parameter ID uses controller index 0.
 */
using JcaController.Parameters;
using PriraRen.Parameters;
using PriraRen.Parser;
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Linq;
using WindToolsService.Common;

namespace PriraRen.Converter
{
    public static class AppConfigConverter
    {
        /// <summary>
        /// Returns true only when a legacy configuration is given. newAppConfig is never null on
        /// return, so null input gives false plus an empty default configuration.
        /// </summary>
        public static bool FromLegacy(LegacyApplicationConfiguration? legacyAppConfig, out ApplicationConfiguration? newAppConfig)
        {
            var paramCfgs = new List<ApplicationParameterConfig>();
            var parameters = new List<Parameter>();
            var success = false;

            newAppConfig = new ApplicationConfiguration();
            if (legacyAppConfig != null)
            {
                newAppConfig.WindowTitle = legacyAppConfig.WindowTitle;
                newAppConfig.Name = legacyAppConfig.MetaData.Name;
                // Version is always set to 1.0.0 and LastModified to today's local date at
                // midnight, whatever the legacy values were.
                newAppConfig.Version = "1.0.0";
                newAppConfig.LastModified = DateTime.Now.Date;

                // Save logo
                if (legacyAppConfig.Logo is not null)
                {
                    // The file name comes from the legacy metadata name, so two configurations
                    // with the same name write to the same PNG. Only the bare file name is stored,
                    // not the folder.
                    var logoImageName = legacyAppConfig.MetaData.Name + "_Logo.png";
                    legacyAppConfig.Logo.Save(
                        FilePaths.CONFIG_IMAGES_PATH + logoImageName,
                        ImageFormat.Png);

                    newAppConfig.ImageName = logoImageName;
                }
                newAppConfig.Features.LiveData = legacyAppConfig.EnableLiveData;
                newAppConfig.Features.Messages = legacyAppConfig.EnableMessagesWindow;
                newAppConfig.Features.Parameters = legacyAppConfig.EnableParameters;
                newAppConfig.Features.Reprogramming = legacyAppConfig.EnableReprogramming;

                newAppConfig.Features.DateTime = legacyAppConfig.EnableDateTime;
                newAppConfig.Features.Files = legacyAppConfig.EnableFiles;
                newAppConfig.Features.DataLogging = legacyAppConfig.EnableDataLogging;
                // EventLogging takes the same legacy data logging flag. BulkUpdate and
                // TerminalAccess have no legacy counterpart and get fixed values.
                newAppConfig.Features.EventLogging = legacyAppConfig.EnableDataLogging;
                newAppConfig.Features.BulkUpdate = true;
                newAppConfig.Features.TerminalAccess = false;

                // Process parameters
                foreach (var category in legacyAppConfig.Parameters)
                {
                    // The top-level category entry keeps an empty ID list. Its direct parameters
                    // go only into the flat list, while subcategories get their IDs through
                    // ParseCategory.
                    paramCfgs.Add(new ApplicationParameterConfig
                    {
                        PageType = PageType.Parameter,
                        ParentCategory = null,
                        Category = category.Name,
                        Parameters = new List<ParameterId>()
                    });

                    // Subcategories are walked before this category's own parameters, so in the
                    // flat list a category's nested parameters come first. The config list stays
                    // in pre-order, with each parent entry before its children.
                    ParseCategory(paramCfgs, parameters, category.Categories, category);

                    foreach (var parameter in category.Parameters)
                    {
                        var newParamWithDesc = CreateParameter(parameter);   
                        parameters.Add(new Parameter
                        {
                            Description = newParamWithDesc,
                        });
                    }
                }

                // A single root Live Data entry is added after all parameter categories. Each data
                // page below refers to it as ParentCategory by this exact string.
                paramCfgs.Add(new ApplicationParameterConfig
                {
                    PageType = PageType.Page,
                    ParentCategory = null,
                    Category = "Live Data",
                    Parameters = new List<ParameterId>()
                });
                foreach (var dataPage in legacyAppConfig.DataPages)
                {
                    var pageParamCfg = new ApplicationParameterConfig
                    {
                        PageType = PageType.Page,
                        ParentCategory = "Live Data",
                        Category = dataPage.Title,
                        Parameters = new List<ParameterId>()
                    };
                    // Data page IDs are copied as listed. They do not pass through the
                    // IncludeInList filter used for categories, and nothing checks that a matching
                    // parameter exists.
                    foreach (var datum in dataPage.Parameters)
                    {
                        pageParamCfg.Parameters.Add(new ParameterId
                        {
                            Id = datum.Id, ControllerIndex = 0
                        });
                    }

                    paramCfgs.Add(pageParamCfg);
                }

                newAppConfig.Parameters = parameters;
                newAppConfig.Configs = paramCfgs;

                success = true;
            }
            return success;
        }

        /// <summary>
        /// Appends one PageType.Parameter entry per category, then recurses into its subcategories,
        /// so for B holding C the entries come out B, then C, each naming its direct parent. Every
        /// parameter goes into the flat list, but only those marked IncludeInList get their ID in
        /// the category's entry.
        /// </summary>
        private static void ParseCategory(List<ApplicationParameterConfig> newParamConfigs, 
            List<Parameter> newParams, IList<ParameterCategory> categories, ParameterCategory parentCategory)
        {
            foreach (var category in categories)
            {
                var categoryParamCfg = new ApplicationParameterConfig
                {
                    PageType = PageType.Parameter,
                    ParentCategory = parentCategory?.Name,
                    Category = category.Name,
                    Parameters = new List<ParameterId>()
                };

                foreach (var parameter in category.Parameters)
                {
                    var newParamWithDesc = CreateParameter(parameter);
                    newParams.Add(new Parameter
                    {
                        Description = newParamWithDesc,
                    });

                    if (newParamWithDesc.IncludeInList)
                    {
                        categoryParamCfg.Parameters.Add(newParamWithDesc.ParameterId);
                    }
                }

                newParamConfigs.Add(categoryParamCfg);

                if (category.Categories.Count != 0)
                {
                    ParseCategory(newParamConfigs, newParams, category.Categories, category);
                }
            }
        }

        /// <summary>
        /// Copies the shared fields, then fills the type-specific fields according to the legacy
        /// parameter type. A Struct type or any other unmatched value leaves ParameterType,
        /// ObjectType and the type-specific fields at their defaults.
        /// </summary>
        private static ParameterDescriptor CreateParameter(ControllerParameterDescriptor param)
        {
            var newParameter = new ParameterDescriptor
            {
                ParameterId = new ParameterId()
                {
                    Id = param.Id,
                    ControllerIndex = 0
                },
                Name = param.Name,
                Description = param.Description,
                Units = param.Units,
                ReadOnly = param.ReadOnly,
                IncludeInList = param.IncludeInList

            };

            switch (param.ParameterType)
            {
                case Parameters.ParameterType.Numeric:
                    var numeric = (NumericParameterDescriptor)param;
                    // Scale picks the new type: 0 gives Integer, and any other value gives Number
                    // with that many decimal places. For example, Scale 2 gives Number with
                    // DecimalPlaces 2.
                    if (numeric.Scale == 0)
                    {
                        newParameter.ParameterType = JcaController.Parameters.ParameterType.Integer;
                    }
                    else
                    {
                        newParameter.ParameterType = JcaController.Parameters.ParameterType.Number;
                        newParameter.DecimalPlaces = (uint)numeric.Scale;
                    }

                    // Signed descriptors keep their limits in separate signed properties, so the
                    // range is read from the pair that matches Signed.
                    if (numeric.Signed)
                    {
                        newParameter.MinValue = numeric.MinSignedValue;
                        newParameter.MaxValue = numeric.MaxSignedValue;
                    }
                    else
                    {
                        newParameter.MinValue = numeric.MinValue;
                        newParameter.MaxValue = numeric.MaxValue;
                    }
                    newParameter.ObjectType = HandleNumericType(numeric);
                    break;
                case Parameters.ParameterType.String:
                    var stringParam = (StringParameterDescriptor)param;
                    newParameter.ParameterType = JcaController.Parameters.ParameterType.String;
                    newParameter.MinLength = (uint)stringParam.MinimumLength;
                    newParameter.MaxLength = (uint)stringParam.MaximumLength;
                    newParameter.ObjectType = typeof(string);
                    break;
                case Parameters.ParameterType.Boolean:
                    var boolean = (BooleanParameterDescriptor)param;
                    // Booleans and enumerations are both stored as Integer. ObjectType keeps them
                    // apart: bool for booleans, and the base numeric type for enumerations.
                    newParameter.ParameterType = JcaController.Parameters.ParameterType.Integer;
                    newParameter.OnLabel = boolean.OnLabel;
                    newParameter.OffLabel = boolean.OffLabel;
                    newParameter.ObjectType = typeof(bool);
                    break;
                case Parameters.ParameterType.Enumeration:
                    var enumeration = (EnumerationParameterDescriptor)param;
                    newParameter.ParameterType = JcaController.Parameters.ParameterType.Integer;
                    newParameter.AllowedValues = enumeration.AllowedValues.Select(x => new ParameterEnumerationOption
                    {
                        Name = x.Name,
                        Value = x.Value
                    }).ToList();
                    // The base type descriptor is cast to NumericParameterDescriptor, so an
                    // enumeration over any other descriptor type throws InvalidCastException here.
                    newParameter.ObjectType = HandleNumericType((NumericParameterDescriptor)enumeration.BaseTypeDescriptor);
                    break;
            }


            return newParameter;
        }

        /// <summary>
        /// Maps a numeric kind to a .NET integer type by width and sign. The Fixed and plain kinds
        /// share one type; for example, SignedFixed16Bit and Signed16Bit both give short.
        /// </summary>
        private static Type HandleNumericType(NumericParameterDescriptor numericParamDescriptor)
        {
            Type? type = null;
            switch (numericParamDescriptor.NumericType)
            {
                case NumericParameterType.Unsigned8Bit:
                case NumericParameterType.UnsignedFixed8Bit:
                    type = typeof(byte);
                    break;
                case NumericParameterType.Unsigned16Bit:
                case NumericParameterType.UnsignedFixed16Bit:
                    type = typeof(ushort);
                    break;
                case NumericParameterType.Unsigned32Bit:
                case NumericParameterType.UnsignedFixed32Bit:
                    type = typeof(uint);
                    break;
                case NumericParameterType.Unsigned64Bit:
                case NumericParameterType.UnsignedFixed64Bit:
                    type = typeof(ulong);
                    break;
                case NumericParameterType.Signed8Bit:
                case NumericParameterType.SignedFixed8Bit:
                    type = typeof(sbyte);
                    break;
                case NumericParameterType.Signed16Bit:
                case NumericParameterType.SignedFixed16Bit:
                    type = typeof(short);
                    break;
                case NumericParameterType.Signed32Bit:
                case NumericParameterType.SignedFixed32Bit:
                    type = typeof(int);
                    break;
                case NumericParameterType.Signed64Bit:
                case NumericParameterType.SignedFixed64Bit:
                    type = typeof(long);
                    break;
            }
            // A kind not listed above leaves type null. The null-forgiving operator only silences
            // the compiler warning, so callers can receive null.
            return type!;
        }
    }
}
