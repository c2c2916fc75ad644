/*
 * Turns a TransCGSData row into an Application and serializes a list of them into the XML string
 * that is uploaded.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Xml.Serialization;

namespace CGSSDataTransfer.DAT
{
    public class XmlFormat
    {
        /// <summary>
        /// 目標資料設定-公司設定(TransCGSData)轉成Application
        /// </summary>
        public Application GetAPEntity(DataRow tmpRow)
        {
            Application tmpApplication = new Application();
            // ToString turns a DBNull into an empty string, so a company with no name is sent with
            // an empty CustomName element.
            tmpApplication.CustomID = tmpRow["CustomID"].ToString();
            tmpApplication.CustomName = tmpRow["CustomName"].ToString();
            tmpApplication.Year = tmpRow["Year"].ToString();
            return tmpApplication;
        }

        /// <summary>
        /// Application轉成傳送的xml字串(相同資料得到相同字串，供比對已上傳資料)
        /// </summary>
        public String TurnXMLString(List<Application> tmpLSApplication)
        {
            XmlSerializer tmpXS = new XmlSerializer(typeof(List<Application>));
            using (StringWriter tmpSW = new StringWriter())
            {
                // XmlSerializer writes the list as ArrayOfApplication with one Application element
                // per item; because the target is a StringWriter, the declaration names utf-16.
                tmpXS.Serialize(tmpSW, tmpLSApplication);
                return tmpSW.ToString();
            }
        }
    }
}
