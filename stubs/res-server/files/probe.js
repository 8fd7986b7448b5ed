// Placeholder for the vendor product-page probe script.
