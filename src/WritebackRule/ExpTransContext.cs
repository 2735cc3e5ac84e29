using Kingdee.BOS;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Util;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Scripting;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Kingdee.BOS.Business.BusinessFlowPlugIn.WritebackRule
{
    /// <summary>
    /// 中文公式翻译上下文
    /// </summary>
    internal class ExpTransContext : ExpressionContext
    {
        private BusinessInfo _info;

        public ExpTransContext(BusinessInfo info)
        {
            this._info = info;
            this.BindGetField(this.TryGetValue);
            this.BindSetField(this.TrySetValue);
        }

        /// <summary>
        /// Every variable resolves to a string, so formula evaluation never fails on an unknown
        /// key: a field key becomes its caption and anything else stays as written.
        /// </summary>
        public override bool TryGetValue(string key, out object value)
        {
            value = string.Empty;
            Element element = this._info.GetElement(key);
            if(element == null)
            {
                value = key;
            }
            else
            {
                value = element.Name.ToString();
            }
            return true;
        }

        /// <summary>
        /// Refusing all writes keeps translation read-only against the form metadata.
        /// </summary>
        public override bool TrySetValue(string key, object newValue)
        {
            return false;
        }
    }

    /// <summary>
    /// 公式翻译帮助类
    /// </summary>
    internal  static class ExpTransHelper
    {
        /// <summary>
        /// 创建公式翻译上下文
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="formId"></param>
        /// <returns></returns>
        public static ExpTransContext CreateContext(Context ctx, string formId)
        {
            // A blank form id yields null, which the public TranslateFormula turns into an empty
            // LocaleValue.
            if (string.IsNullOrWhiteSpace(formId))
            {
                return null;
            }
            var formMeta = MetaDataServiceHelper.Load(ctx, formId, true) as FormMetadata;
            return new ExpTransContext(formMeta.BusinessInfo);
        }
        /// <summary>
        /// 翻译公式（公式字段置空，需要根据公式重新翻译进行存储）
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="expContext"></param>
        /// <param name="formula"></param>
        /// <param name="formulaDesc"></param>
        /// <returns></returns>
        public static LocaleValue TranslateFormula(Context ctx, ExpTransContext expContext, string formula, LocaleValue formulaDesc = null)
        {
            // A stored description wins; translation only runs when the description is null or
            // blank.
            if(null != formulaDesc && !string.IsNullOrWhiteSpace(formulaDesc.ToString()))
            {
                return formulaDesc;
            }
            if (expContext == null)
            {
                return new LocaleValue();
            }
            var desc = TranslateFormula(expContext, formula);
            return new LocaleValue(desc, ctx.UserLocale.LCID);
        }
        /// <summary>
        /// 翻译公式
        /// </summary>
        /// <param name="expContext"></param>
        /// <param name="formula"></param>
        /// <returns></returns>
        private static string TranslateFormula(ExpTransContext expContext, string formula)
        {
            if (expContext == null || string.IsNullOrWhiteSpace(formula))
            {
                return "";
            }

            string template = formula;
            string formulaDesc = formula;
            //添加异常捕获，当用户自定义公式错误时，捕获异常，返回原公式
            try
            {
                var fieldNames = CalcExprParser.GetExprVariables(formula);
                // Descending order puts a key before any shorter key that is its prefix, e.g.
                // "FQty2" before "FQty", so the shorter key cannot replace part of the longer one.
                var fieldNameList = fieldNames.OrderByDescending(item => item).ToList();
                var bracedFieldByPlaceholder = new Dictionary<string, string>();
                int i = 1;
                string placeholder;
                foreach (var fieldName in fieldNameList)
                {
                    // Placeholders such as "###1###" contain no field key, so later Replace calls
                    // cannot hit text already substituted.
                    placeholder = string.Format("###{0}###", i.ToString());
                    bracedFieldByPlaceholder.Add(placeholder, '{' + fieldName + '}');
                    template = template.Replace(fieldName, placeholder);
                    i++;
                }
                // Braces are added only after every key is swapped out, so a key inside another
                // key's braces is never replaced twice.
                foreach (var item in bracedFieldByPlaceholder)
                {
                    template = template.Replace(item.Key, item.Value);
                }

                DynamicText dynamicText = new DynamicText(template);
                // Each "{key}" is resolved through TryGetValue, turning the formula into field
                // captions.
                formulaDesc = dynamicText.Parse(expContext);
            }
            catch { }
            // If parsing throws, the untranslated formula is returned unchanged.
            return formulaDesc;
        }
    }
}
