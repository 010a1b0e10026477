<?xml version="1.0" encoding="UTF-8"?>
<!-- Millewin's patient export to the anagrafica document read by TODO_ABRUZZO_MW_to_SATCPR. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="xml" encoding="UTF-8" indent="yes" />

  <xsl:template match="/*">
    <ANAGRAFICA>
      <xsl:for-each select="Elenco_pazienti/PAZIENTE[1]">
        <PAZIENTE>
          <xsl:copy-of select="id_paziente_mw | codice_fiscale | cognome | nome_persona | sesso | data_nascita" />
        </PAZIENTE>
      </xsl:for-each>
    </ANAGRAFICA>
  </xsl:template>
</xsl:stylesheet>
