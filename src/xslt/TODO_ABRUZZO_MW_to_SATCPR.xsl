<?xml version="1.0" encoding="UTF-8"?>
<!-- Anagrafica (MW_PUBL_PAZIENTE_to_ANAGRAFICA) to the IHE XDS ebXML SubmitObjectsRequest whose ids and codes
     DaoTools.GetMetadatiIHE fills in. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform"
    xmlns:lcm="urn:oasis:names:tc:ebxml-regrep:xsd:lcm:3.0" xmlns:rim="urn:oasis:names:tc:ebxml-regrep:xsd:rim:3.0">
  <xsl:output method="xml" encoding="UTF-8" indent="yes" />

  <xsl:template name="classificazione">
    <xsl:param name="id" />
    <xsl:param name="schema" />
    <xsl:param name="codice" select="''" />
    <xsl:param name="descrizione" select="''" />
    <xsl:param name="sistema" select="''" />
    <rim:Classification id="{$id}" classificationScheme="urn:uuid:{$schema}" classifiedObject="" nodeRepresentation="{$codice}">
      <rim:Slot name="codingScheme">
        <rim:ValueList><rim:Value><xsl:value-of select="$sistema" /></rim:Value></rim:ValueList>
      </rim:Slot>
      <rim:Name><rim:LocalizedString value="{$descrizione}" /></rim:Name>
    </rim:Classification>
  </xsl:template>

  <xsl:template match="/*">
    <xsl:variable name="paziente" select="PAZIENTE" />
    <xsl:variable name="idPaziente" select="concat($paziente/codice_fiscale, '^^^&amp;2.16.840.1.113883.2.9.4.3.2&amp;ISO')" />
    <lcm:SubmitObjectsRequest>
      <rim:RegistryObjectList>
        <rim:RegistryPackage id="" objectType="urn:oasis:names:tc:ebxml-regrep:ObjectType:RegistryObject">
          <rim:Name><rim:LocalizedString value="{Intestazione/SOFTWARE_INVIANTE/id_progetto}" /></rim:Name>
          <xsl:call-template name="classificazione">
            <xsl:with-param name="id" select="'SubmissionSet_contentTypeCode'" />
            <xsl:with-param name="schema" select="'aa543740-bdda-424e-8c96-df4873be8500'" />
          </xsl:call-template>
          <rim:ExternalIdentifier id="SubmissionSet_uniqueId" identificationScheme="urn:uuid:96fdda7c-d067-4183-912e-bf5ee74998a8" registryObject="" value="">
            <rim:Name><rim:LocalizedString value="XDSSubmissionSet.uniqueId" /></rim:Name>
          </rim:ExternalIdentifier>
          <rim:ExternalIdentifier id="SubmissionSet_patientId" identificationScheme="urn:uuid:6b5aea1a-874d-4603-a4bc-96a0a7b38446" registryObject="" value="{$idPaziente}">
            <rim:Name><rim:LocalizedString value="XDSSubmissionSet.patientId" /></rim:Name>
          </rim:ExternalIdentifier>
        </rim:RegistryPackage>
        <rim:Classification id="SubmissionSet" classificationNode="urn:uuid:a54d6aa5-d40d-43f9-88c5-b4633d873bdd" classifiedObject="" />
        <rim:ExtrinsicObject id="" mimeType="text/xml" objectType="urn:uuid:7edca82f-054d-47f2-a032-9b2a5b5186c1">
          <rim:Slot name="sourcePatientId">
            <rim:ValueList><rim:Value><xsl:value-of select="$idPaziente" /></rim:Value></rim:ValueList>
          </rim:Slot>
          <rim:Slot name="sourcePatientInfo">
            <rim:ValueList>
              <rim:Value><xsl:value-of select="concat('PID-3|', $idPaziente)" /></rim:Value>
              <rim:Value><xsl:value-of select="concat('PID-5|', $paziente/cognome, '^', $paziente/nome_persona)" /></rim:Value>
              <rim:Value><xsl:value-of select="concat('PID-7|', translate($paziente/data_nascita, '-', ''))" /></rim:Value>
              <rim:Value><xsl:value-of select="concat('PID-8|', $paziente/sesso)" /></rim:Value>
            </rim:ValueList>
          </rim:Slot>
          <xsl:call-template name="classificazione">
            <xsl:with-param name="id" select="'DocumentEntry_classCode'" />
            <xsl:with-param name="schema" select="'41a5887f-8865-4c09-adf7-e362475b143a'" />
          </xsl:call-template>
          <xsl:call-template name="classificazione">
            <xsl:with-param name="id" select="'DocumentEntry_typeCode'" />
            <xsl:with-param name="schema" select="'f0306f51-975f-434e-a61c-c59651d33983'" />
          </xsl:call-template>
          <xsl:call-template name="classificazione">
            <xsl:with-param name="id" select="'DocumentEntry_formatCode'" />
            <xsl:with-param name="schema" select="'a09d5840-386c-46f2-b5ad-9c3699a4309d'" />
          </xsl:call-template>
          <xsl:call-template name="classificazione">
            <xsl:with-param name="id" select="'DocumentEntry_confidentialityCode'" />
            <xsl:with-param name="schema" select="'f4f85eac-e6cb-4883-b524-f2705394840f'" />
            <xsl:with-param name="codice" select="'N'" />
            <xsl:with-param name="descrizione" select="'Normal'" />
            <xsl:with-param name="sistema" select="'2.16.840.1.113883.5.25'" />
          </xsl:call-template>
          <xsl:call-template name="classificazione">
            <xsl:with-param name="id" select="'DocumentEntry_statoProcesso'" />
            <xsl:with-param name="schema" select="'8caa0d47-e7b0-41c2-b49a-1e273d48966f'" />
          </xsl:call-template>
          <rim:ExternalIdentifier id="DocumentEntry_patientId" identificationScheme="urn:uuid:58a6f841-87b3-4a3e-92fd-a8ffeff98427" registryObject="" value="{$idPaziente}">
            <rim:Name><rim:LocalizedString value="XDSDocumentEntry.patientId" /></rim:Name>
          </rim:ExternalIdentifier>
          <rim:ExternalIdentifier id="DocumentEntry_uniqueId" identificationScheme="urn:uuid:2e82c1f6-a085-4c72-9da3-8640a32e42ab" registryObject="" value="">
            <rim:Name><rim:LocalizedString value="XDSDocumentEntry.uniqueId" /></rim:Name>
          </rim:ExternalIdentifier>
        </rim:ExtrinsicObject>
        <rim:Association id="Association" associationType="urn:oasis:names:tc:ebxml-regrep:AssociationType:HasMember" sourceObject="" targetObject="">
          <rim:Slot name="SubmissionSetStatus">
            <rim:ValueList><rim:Value>Original</rim:Value></rim:ValueList>
          </rim:Slot>
        </rim:Association>
      </rim:RegistryObjectList>
    </lcm:SubmitObjectsRequest>
  </xsl:template>
</xsl:stylesheet>
