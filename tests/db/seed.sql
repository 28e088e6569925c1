-- Banco de teste: faz o papel dos bancos das lojas (Arius e VR) nos testes.
DROP TABLE IF EXISTS empresas;
CREATE TABLE empresas (id int PRIMARY KEY, descritivo text NOT NULL, cnpj_cpf text, fantasia text);
INSERT INTO empresas VALUES
  (1, 'Mercado Centro Ltda', '12.345.678/0001-90', 'Centro'),
  (2, 'Mercado Norte Ltda', '98765432000110', 'Norte');
DROP TABLE IF EXISTS vendas;
CREATE TABLE vendas (id serial PRIMARY KEY, empresa int NOT NULL, valor numeric(12,2) NOT NULL);
INSERT INTO vendas (empresa, valor) VALUES (1, 10.50), (1, 20.00), (1, 7.25), (2, 99.90);
