<?xml version="1.0" encoding="UTF-8"?>
<!-- Millewin prescription: the exam requests (Elenco_richieste/RICHIESTA) become Elenco_prescrizioni_accertamenti/ACCERTAMENTO;
     everything else, drugs in Elenco_prescrizioni_farmaci included, is copied; empty lists are dropped. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="xml" encoding="UTF-8" indent="yes" />

  <xsl:template match="@*|node()">
    <xsl:copy>
      <xsl:apply-templates select="@*|node()" />
    </xsl:copy>
  </xsl:template>

  <xsl:template match="Elenco_richieste[not(RICHIESTA)] | Elenco_prescrizioni_farmaci[not(FARMACO)]" />

  <xsl:template match="Elenco_richieste">
    <Elenco_prescrizioni_accertamenti>
      <xsl:apply-templates select="@*|node()" />
    </Elenco_prescrizioni_accertamenti>
  </xsl:template>

  <xsl:template match="Elenco_richieste/RICHIESTA">
    <ACCERTAMENTO>
      <xsl:apply-templates select="@*|node()" />
    </ACCERTAMENTO>
  </xsl:template>
</xsl:stylesheet>
