/*
 * 005 Talrelor.Deployment: a package definition as 004's hash recalculation writes it (hash method
 * named by Crc.CrcAlgorithm, "CRC32") reads back through PackageDefinition.FromXml; the repository's
 * declared fault detail travels in a SOAP fault message.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using Talrelor.Deployment.Interfaces.Faults;
using Talrelor.Deployment.Models;
using Xunit;

namespace Talrelor.Tests
{
    public class DeploymentTests
    {
        [Fact]
        public void DeploymentRepositoryFault_travels_as_the_detail_of_a_fault_message()
        {
            var fault = new FaultException<DeploymentRepositoryFault>(new DeploymentRepositoryFault("store is locked"), "repository");
            var message = Message.CreateMessage(MessageVersion.Soap12WSAddressing10, fault.CreateMessageFault(), "urn:fault");

            MessageFault received = MessageFault.CreateFault(message.CreateBufferedCopy(65536).CreateMessage(), 65536);

            Assert.Equal("store is locked", received.GetDetail<DeploymentRepositoryFault>().Message);
        }

        /// <summary>
        /// The category and hash method are parsed by name, case-sensitively, from the definition.
        /// </summary>
        [Fact]
        public void PackageDefinition_FromXml_reads_a_CRC32_instrument_driver_definition()
        {
            string xml =
                "<PackageDefinition><DisplayName>Driver A</DisplayName><Filename>a.msi</Filename>" +
                "<Flags>Enabled</Flags><MsiProperties/><Info><Model>X</Model></Info>" +
                "<ID>" + Guid.NewGuid() + "</ID><RootID>" + Guid.NewGuid() + "</RootID>" +
                "<Type>InstrumentDriver</Type><HashMethod>CRC32</HashMethod>" +
                "<HashValue>" + Convert.ToBase64String(new byte[] { 1, 2, 3, 4 }) + "</HashValue>" +
                "<Version>1.2.0.0</Version></PackageDefinition>";

            PackageDefinition definition = PackageDefinition.FromXml(xml);

            Assert.Equal(PackageCategory.InstrumentDriver, definition.PackageType);
            Assert.Equal(HashMethod.CRC32, definition.StreamHashMethod);
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, definition.StreamHashValue);
        }
    }
}
