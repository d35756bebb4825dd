-- Tables of the example and the tests, made anew with a few rows on each run.
DROP TABLE IF EXISTS item, category, owner, sample;
CREATE TABLE owner (id INT PRIMARY KEY, name VARCHAR(50) NOT NULL);
CREATE TABLE category (id INT PRIMARY KEY, title VARCHAR(50) NOT NULL, owner_id INT NOT NULL);
CREATE TABLE item (
	id INT AUTO_INCREMENT PRIMARY KEY,
	name VARCHAR(50) NOT NULL,
	description VARCHAR(200),
	color VARCHAR(20),
	price INT NOT NULL DEFAULT 0,
	category_id INT,
	parent_id INT,
	FULLTEXT (name, description)
);
CREATE TABLE sample (kind VARCHAR(20), flag TINYINT, stamp DATETIME, uid BINARY(16));
INSERT INTO owner VALUES (1, 'Ann'), (2, 'Bob');
INSERT INTO category VALUES (10, 'Fruit', 1), (20, 'Tools', 2);
INSERT INTO item (id, name, description, color, price, category_id, parent_id) VALUES
	(1, 'apple', 'red sweet fruit', 'red', 3, 10, NULL),
	(2, 'banana', 'yellow soft fruit', 'yellow', 2, 10, 1),
	(3, 'cherry', 'small red fruit', 'red', 5, 10, 2),
	(4, 'hammer', 'heavy steel tool', NULL, 12, 20, 3),
	(5, 'plum', 'blue sour fruit', 'blue', 4, NULL, NULL);
