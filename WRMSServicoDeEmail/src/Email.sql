-- The e-mail queue read by EmailDAO. A row is deleted once sent; NaoEnviado flags a row that failed.
CREATE TABLE Email (
    ID                 serial PRIMARY KEY,
    Remetente          varchar(255),
    NomeDoRemetente    varchar(255),
    Destinatario       varchar(255) NOT NULL,
    NomeDoDestinatario varchar(255),
    Assunto            varchar(255),
    Mensagem           text,
    Anexo              text,
    NaoEnviado         boolean NOT NULL DEFAULT false
);
