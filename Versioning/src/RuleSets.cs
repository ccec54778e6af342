/*
 * Holds a list of rule sets that loads from and saves to XML, and expands any rule set whose drive
 * is "*" into one copy per volume reported by TimeConnector. ReadXml and WriteXml lock the list
 * while they run, and log any failure at Panic severity before rethrowing it. Suspend and Resume
 * pass the call to the first rule set on a matching drive.
 */
using System;
using System.Xml.Serialization;
using System.Xml;
using System.Xml.Schema;
using System.Collections.Generic;
using System.Threading;
using TimeInformation;
using ZenbeRix;


namespace Versioning
{
   public class RuleSets : List<RuleSet>, IXmlSerializable
   {
       public RuleSets() : base()
       {
       }

       public XmlSchema GetSchema()
       {
           // No schema is supplied, so the XML shape is defined only by ReadXml and WriteXml.
           return null;
       }

       public void ReadXml(XmlReader xmlReader)
       {
           try
           {
               lock(this)
               {
                   xmlReader.ReadStartElement("RuleSets");
                   while (xmlReader.IsStartElement("RuleSet"))
                   {
                       // Read the ruleSet.
                       RuleSet ruleSet = new RuleSet();
                       ruleSet.ReadXml(xmlReader);

                       // A "*" drive is a wildcard: the rule set itself is never added, only its
                       // per-volume clones.
                       if (ruleSet.Drive == "*")
                       {
                           ReplicateRuleSet(ruleSet);
                       }
                       else
                       {
                           Add(ruleSet);
                       }

                       // Moves the reader on before the loop tests for another RuleSet element.
                       xmlReader.Read(); // goto next element in XML.
                   }
               }
           }
           catch(Exception e)
           {
               Recorder.LogMessage(Recorder.Severity.Panic, "RuleSets::ReadXml() failed: "+e);
               throw;  // rethrow the Exception
           }
       }

       public void WriteXml(XmlWriter xmlWriter)
       {
           // Write this RuleSets List<RuleSet>
           try
           {
               lock(this)
               {
                   // Writes each rule set in list order, with no enclosing RuleSets element of its
                   // own.
                   foreach (RuleSet ruleSet in this)
                   {
                       ruleSet.WriteXml(xmlWriter);
                   }
               }
           }
           catch (Exception e)
           {
               Recorder.LogMessage(Recorder.Severity.Panic, "RuleSets::WriteXml() failed: " + e);
               throw;  // rethrow the Exception
           }
       }

       public void ReplicateRuleSet(RuleSet ruleSet)
       {
           if (ruleSet.Drive != "*") { Add(ruleSet); return; }
           // need to crete a list of rulssets.
           try
           {
               List<VolumeInformation> volumes = null;
               string error;
               bool done = false;
               while (!done)
               {
                   // Retries until volume information arrives: a timeout, or a failure with a null
                   // error, waits five seconds and tries again, while any other error returns
                   // having added nothing.
                   if (!TimeConnector.GetVolumeInformation(out volumes, out error))
                   {
                       if (error != null)
                       {
                           Recorder.LogMessage(Recorder.Severity.Error, "RuleSets failed to get volume information: " + error);
                           if (error != "Operation timeout")
                           {
                               return;
                           }
                       }
                       Thread.Sleep(5000);
                   }
                   else
                   {
                       done = true;
                   }
               }
               if (volumes == null) { return; }
               // Each volume yields a clone that carries its drive letter, so two volumes give two
               // entries.
               foreach (VolumeInformation vol in volumes)
               {
                   RuleSet newRuleSet = ruleSet.Clone();
                   newRuleSet.Drive = vol.m_driveLetter;
                   Add(newRuleSet);
               }
           }
           catch (Exception e)
           {
               // Unlike ReadXml, errors here are logged and swallowed, so a wildcard rule set may
               // produce no entries.
               Recorder.LogMessage(Recorder.Severity.Error, "RuleSets failed to get volume information: " + e.ToString());
           }
       }

       public void Suspend(string drive)
       {
           if(string.IsNullOrEmpty(drive)) {return;}
           foreach(RuleSet ruleSet in this)
           {
               // Matches on the first character only, case-sensitively: for example, "C:\" matches
               // drive "C". Only the first match is suspended.
               if(!string.IsNullOrEmpty(ruleSet.Drive) && ruleSet.Drive[0] == drive[0]) {ruleSet.Suspend();break;}
           }
       }

       public void Resume(string drive)
       {
           if(string.IsNullOrEmpty(drive)) {return;}
           foreach(RuleSet ruleSet in this)
           {
               // Uses the same first-character match as Suspend, and only the first matching rule
               // set is resumed.
               if(!string.IsNullOrEmpty(ruleSet.Drive) && ruleSet.Drive[0] == drive[0]) {ruleSet.Resume();break;}
           }
       }

   }
}
