<?xml version="1.0" encoding="UTF-8"?>
<!-- Millewin prescription (after MW_RICHIESTE_to_ACCERTAMENTI and GetMwPrescriptionPost) to an HL7 CDA R2 prescription document. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform" xmlns="urn:hl7-org:v3">
  <xsl:output method="xml" encoding="UTF-8" indent="yes" />

  <xsl:template match="/*">
    <xsl:variable name="paziente" select="Elenco_pazienti/PAZIENTE[1]" />
    <xsl:variable name="impegnativa" select="Elenco_impegnative/IMPEGNATIVA[1]" />
    <xsl:variable name="medico" select="Intestazione/MEDICO_INVIANTE/MMG" />
    <xsl:variable name="ora" select="concat(translate(Intestazione/data_trasmissione, '-', ''), translate(Intestazione/ora_trasmissione, ':', ''))" />
    <ClinicalDocument>
      <realmCode code="IT" />
      <typeId root="2.16.840.1.113883.1.3" extension="POCD_HD000040" />
      <id root="2.16.840.1.113883.2.9.2.50.4.4">
        <xsl:if test="string($impegnativa/@id_aggiuntivo) != ''">
          <xsl:attribute name="extension"><xsl:value-of select="$impegnativa/@id_aggiuntivo" /></xsl:attribute>
        </xsl:if>
      </id>
      <xsl:choose>
        <xsl:when test="Elenco_prescrizioni_farmaci">
          <code code="57833-6" codeSystem="2.16.840.1.113883.6.1" codeSystemName="LOINC" displayName="Prescrizione farmaceutica" />
        </xsl:when>
        <xsl:otherwise>
          <code code="57832-8" codeSystem="2.16.840.1.113883.6.1" codeSystemName="LOINC" displayName="Prescrizione specialistica" />
        </xsl:otherwise>
      </xsl:choose>
      <effectiveTime value="{$ora}" />
      <confidentialityCode code="N" codeSystem="2.16.840.1.113883.5.25" displayName="Normal" />
      <languageCode code="it-IT" />
      <recordTarget>
        <patientRole>
          <id root="2.16.840.1.113883.2.9.4.3.2" extension="{$paziente/codice_fiscale}" />
          <patient>
            <name>
              <family><xsl:value-of select="$paziente/cognome" /></family>
              <given><xsl:value-of select="$paziente/nome_persona" /></given>
            </name>
            <administrativeGenderCode code="{$paziente/sesso}" codeSystem="2.16.840.1.113883.5.1" />
            <birthTime value="{translate($paziente/data_nascita, '-', '')}" />
          </patient>
        </patientRole>
      </recordTarget>
      <author>
        <time value="{$ora}" />
        <assignedAuthor>
          <id root="2.16.840.1.113883.2.9.4.3.2" extension="{$medico/PERSONA/codice_fiscale}" />
          <assignedPerson>
            <name>
              <family><xsl:value-of select="$medico/PERSONA/cognome" /></family>
              <given><xsl:value-of select="$medico/PERSONA/nome_persona" /></given>
            </name>
          </assignedPerson>
        </assignedAuthor>
      </author>
      <component>
        <structuredBody>
          <component>
            <section>
              <title>Prescrizione</title>
              <text>
                <list>
                  <xsl:for-each select="Elenco_prescrizioni_farmaci/FARMACO | Elenco_prescrizioni_accertamenti/ACCERTAMENTO">
                    <item><xsl:value-of select="concat(codice_aic, codice_prestazione, ' - ', descrizione, ' (', quantita, ')')" /></item>
                  </xsl:for-each>
                </list>
              </text>
            </section>
          </component>
        </structuredBody>
      </component>
    </ClinicalDocument>
  </xsl:template>
</xsl:stylesheet>
