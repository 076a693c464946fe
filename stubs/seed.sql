-- Schema and rows of the stand-in shop and catalogue server (stubs/server.py), loaded into an
-- in-memory SQLite database at each start.
CREATE TABLE categories (
    id INTEGER PRIMARY KEY,
    name TEXT NOT NULL
);
CREATE TABLE products (
    id INTEGER PRIMARY KEY,
    name TEXT NOT NULL,
    category_id INTEGER NOT NULL REFERENCES categories(id),
    material TEXT NOT NULL,
    renderer TEXT NOT NULL,
    style_index INTEGER NOT NULL,
    is_pro INTEGER NOT NULL
);
-- The files that a product's archive holds, by their path inside it.
CREATE TABLE product_files (
    product_id INTEGER NOT NULL REFERENCES products(id),
    path TEXT NOT NULL,
    content TEXT NOT NULL
);
CREATE TABLE users (
    email TEXT PRIMARY KEY,
    password TEXT NOT NULL,
    plan TEXT NOT NULL,
    expires TEXT NOT NULL,
    downloads_left INTEGER NOT NULL
);

INSERT INTO categories (id, name) VALUES (1, 'Furniture'), (2, 'Lighting'), (3, 'Textures');

INSERT INTO products (id, name, category_id, material, renderer, style_index, is_pro) VALUES
    (1, 'Classic Armchair', 1, 'wood', 'vray', 1, 0),
    (2, 'Modern Armchair', 1, 'fabric', 'corona', 2, 1),
    (3, 'Pendant Lamp', 2, 'metal', 'corona', 2, 1),
    (4, 'Oak Texture Pack', 3, 'wood', 'vray', 1, 0),
    (5, 'Lamp Notes', 2, 'metal', 'vray', 1, 0);

INSERT INTO product_files (product_id, path, content) VALUES
    (1, 'Кресло/armchair.max', 'classic armchair scene'),
    (1, 'Кресло/текстура.jpg', 'classic armchair texture'),
    (2, 'modern_armchair/modern_armchair.max', 'modern armchair scene'),
    (3, 'pendant_lamp/pendant_lamp.max', 'pendant lamp scene'),
    (3, 'pendant_lamp/brass.png', 'brass texture'),
    (4, 'oak/oak_diffuse.jpg', 'oak diffuse map'),
    (4, 'oak/studio.hdr', 'studio light probe'),
    (5, 'notes/readme.txt', 'notes about the lamps');

INSERT INTO users (email, password, plan, expires, downloads_left) VALUES
    ('active@example.com', 'secret', 'Pro', '2099-12-31', 1000),
    ('expired@example.com', 'secret', 'Basic', '2020-01-01', 10),
    ('nodownloads@example.com', 'secret', 'Basic', '2099-12-31', 0);
