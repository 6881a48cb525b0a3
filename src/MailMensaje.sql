CREATE TABLE [MailMensaje] (
	[EmpresaId] decimal(18) NOT NULL,
	[MailMensajeId] decimal(12) NOT NULL,
	[MailMensajeError] varchar(1000),
	[MailMensajeErrorBool] smallint,
	[MailMensajeProcesado] smallint,
	[MailMensajeFechaHoraEnvio] datetime,
	PRIMARY KEY ([EmpresaId], [MailMensajeId])
);
